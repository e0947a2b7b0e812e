/*
 * View class for the license page; it keeps the styling inherited from WizardPageBase and has no
 * outlets of its own to release.
 */
using System;

using AppKit;
using Foundation;
using CoreGraphics;

using Xamarin;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Mac;

namespace MacInstaller
{
    [Register ("WizardPageEula")]
    public class WizardPageEula : WizardPageBase
    {
        public WizardPageEula (IntPtr handle) : base (handle)
        {
            Initialize();
        }

        [Export ("initWithCoder:")]
        public WizardPageEula (NSCoder coder) : base (coder)
        {
            Initialize();
        }

        private void Initialize()
        {
            // Do nothing.
        }

        private void ReleaseDesignerOutlets()
        {
        }
    }
}
