/*
 * View class for the installation page; it relies on WizardPageBase for its transparent box, black
 * border and near-white background, and has no outlets to release.
 */
using System;

using AppKit;
using Foundation;

using Xamarin;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Mac;

namespace MacInstaller
{
    [Register ("WizardPageInstallation")]
    public class WizardPageInstallation : WizardPageBase
    {
        public WizardPageInstallation (IntPtr handle) : base (handle)
        {
            Initialize();
        }

        [Export ("initWithCoder:")]
        public WizardPageInstallation (NSCoder coder) : base (coder)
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
