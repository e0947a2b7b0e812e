/*
 * Declares the nib-backed view for the licence page. Its constructors run an empty Initialize and
 * it has no outlets, so WizardPageEulaController does the work.
 */
using System;

using AppKit;
using Foundation;
using CoreGraphics;
using Xamarin.Web.Installer;

namespace MacInstaller {
	[Register ("WizardPageEula")]
	public class WizardPageEula : WizardPageBase {
		public WizardPageEula (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public WizardPageEula (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		void Initialize ()
		{
		}

		void ReleaseDesignerOutlets ()
		{
		}
	}
}
