/*
 * Gives the introduction page's view class its two native constructors, both of which call an
 * empty Initialize; the view has no outlets to release.
 */
using System;
using Foundation;
using AppKit;
using Xamarin.Web.Installer;

namespace MacInstaller {
	[Register ("WizardPageIntroduction")]
	public class WizardPageIntroduction : WizardPageBase
	{
		#region Constructors
		public WizardPageIntroduction (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		[Export ("initWithCoder:")]
		public WizardPageIntroduction (NSCoder coder) : base (coder)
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
