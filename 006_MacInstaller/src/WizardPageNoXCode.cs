/*
 * Gives the no-XCode page's view class its two native constructors, both of which call an empty
 * Initialize; the view has no outlets to release.
 */
using System;
using Foundation;
using AppKit;
using Xamarin.Web.Installer;

namespace MacInstaller {
	[Register ("WizardPageNoXCode")]
	public class WizardPageNoXCode : WizardPageBase
	{
		#region Constructors
		public WizardPageNoXCode (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		[Export ("initWithCoder:")]
		public WizardPageNoXCode (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		void Initialize ()
		{
		}
		#endregion

		void ReleaseDesignerOutlets ()
		{
		}
	}
}
