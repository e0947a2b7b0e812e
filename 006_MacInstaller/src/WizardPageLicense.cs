/*
 * Gives the license page's view class its two native constructors, both of which call an empty
 * Initialize; the view has no outlets to release.
 */
using System;
using Foundation;
using AppKit;
using Xamarin.Web.Installer;

namespace MacInstaller {
	[Register ("WizardPageLicense")]
	public class WizardPageLicense : WizardPageBase
	{
		#region Constructors
		public WizardPageLicense (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		[Export ("initWithCoder:")]
		public WizardPageLicense (NSCoder coder) : base (coder)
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
