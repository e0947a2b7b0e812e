/*
 * View class for the error report page; it adds nothing to the border, fill and title-less
 * behavior inherited from WizardPageBase.
 */
using System;

using AppKit;
using Foundation;

using Xamarin;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Mac;

namespace MacInstaller
{
    [Register ("WizardPageError")]
    public class WizardPageError : WizardPageBase
    {
        public WizardPageError (IntPtr handle) : base (handle)
        {
            Initialize();
        }

        [Export ("initWithCoder:")]
        public WizardPageError (NSCoder coder) : base (coder)
        {
            Initialize();
        }

        private void Initialize()
        {
            // Do nothing.
        }
    }
}
