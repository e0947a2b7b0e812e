/*
 * Runs the license page. The license text is loaded from an embedded resource when the controller
 * is constructed and is shown in a read-only text view. A placeholder in the privacy label is
 * turned into a clickable link. When the page is shown, Back is disabled. Continue is enabled only
 * while the agree checkbox is on, checked both when the page is shown and on each checkbox click.
 */
using System;
using System.IO;
using System.Reflection;

using AppKit;
using Foundation;

using Xamarin;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Mac;

namespace MacInstaller
{
    [Register ("WizardPageEulaController")]
    public class WizardPageEulaController : WizardPageBaseController
    {
        private const string PRIVACY_URL = "https://go.microsoft.com/fwlink/?LinkID=824704";
        private const string BULLET_TEXT = "";
        private static readonly string title = "License Terms";

        private string eula;

        public WizardPageEulaController (IntPtr handle) : base(handle)
        {
            Initialize(WizardPages.Introduction, string.Empty, title);
        }

        [Export ("initWithCoder:")]
        public WizardPageEulaController (NSCoder coder) : base(coder)
        {
            Initialize(WizardPages.Introduction, string.Empty, title);
        }

        public WizardPageEulaController() : base("WizardPageEula", NSBundle.MainBundle)
        {
            Initialize(WizardPages.Introduction, string.Empty, title);
        }

        [Outlet]
        private NSButton AgreeToEula { get; set; }

        [Outlet]
        private NSTextView EulaText { get; set; }

        [Outlet]
        private NSTextField PrivacyLink { get; set; }

        private void ReleaseDesignerOutlets()
        {
            if (AgreeToEula != null)
            {
                AgreeToEula.Dispose();
                AgreeToEula = null;
            }

            if (EulaText != null)
            {
                EulaText.Dispose();
                EulaText = null;
            }

            if (PrivacyLink != null)
            {
                PrivacyLink.Dispose();
                PrivacyLink = null;
            }
        }

        public new WizardPageEula View => (WizardPageEula)base.View;

        /// <summary>
        /// Runs from each constructor, so a missing license.txt resource throws
        /// InvalidOperationException while the controller is being created.
        /// </summary>
        protected override void Initialize(WizardPages kind, string bulletText, string pageTitle)
        {
            base.Initialize(kind, bulletText, pageTitle);

            Stream resource = null;

            try
            {
                resource = Xamarin.Web.Installer.Utilities.GetManifestResourceStream(Assembly.GetEntryAssembly(), "license.txt", "MacInstaller.Resources" );

                if (resource == null)
                {
                    throw new InvalidOperationException("No EULA found");
                }

                using (var reader = new StreamReader(resource))
                {
                    eula = reader.ReadToEnd();
                }
            }
            finally
            {
                // Closes the stream even if creating the reader failed before its using block
                // could dispose it.
                resource?.Close();
            }
        }

        public override void AwakeFromNib()
        {
            PrivacyLink.Selectable = true;
            // The hyperlinked text is built with the checkbox's font so the two labels match.
            PrivacyLink.AttributedStringValue = PrivacyLink.StringValue.Replace("@URL@", PRIVACY_URL).GetAttributedStringWithHyperlinks(AgreeToEula.Font);
            // The tracking area covers the whole page frame and names this controller as owner,
            // which is what makes MouseEntered get called.
            PrivacyLink.AddTrackingArea(new NSTrackingArea(View.Frame, NSTrackingAreaOptions.MouseEnteredAndExited | NSTrackingAreaOptions.ActiveInKeyWindow, this, null));

            AgreeToEula.Activated += AgreeToEula_Activated;

            // Plain, read-only text with no automatic link detection, spelling correction or
            // replacements, so the license appears exactly as stored.
            EulaText.AutomaticLinkDetectionEnabled      = false;
            EulaText.AutomaticSpellingCorrectionEnabled = false;
            EulaText.AutomaticTextReplacementEnabled    = false;
            EulaText.Editable                           = false;
            EulaText.RichText                           = false;
            EulaText.Value                              = eula;
        }

        public override void MouseEntered(NSEvent theEvent)
        {
            // Shows a pointing-hand cursor over the privacy label's bounds.
            PrivacyLink.AddCursorRect(PrivacyLink.Bounds, NSCursor.PointingHandCursor);
        }

        public override void Activated(bool returningFromErrorPage)
        {
            base.Activated(returningFromErrorPage);

            Owner.DisableGoBack();
            // Syncs Continue with the checkbox, which may already be on when the page is shown
            // again.
            ToggleContinueState();
            Utilities.ChangeManualInstructionsMenuState(false);
        }

        private void AgreeToEula_Activated(object sender, EventArgs e)
        {
            ToggleContinueState();
        }

        private void ToggleContinueState()
        {
            // Continue is available only while the agree checkbox is on.
            if (AgreeToEula.State == NSCellStateValue.On)
            {
                Owner.EnableContinue();
            }
            else
            {
                Owner.DisableContinue();
            }
        }
    }
}
