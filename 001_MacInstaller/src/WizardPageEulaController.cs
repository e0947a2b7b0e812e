/*
 * Runs the licence wizard page. The licence text is read from an embedded license.txt resource
 * when the controller is built and is put into a read-only text view once the nib loads. Continue
 * stays disabled unless the agree checkbox is on. The @URL@ token in the privacy label is replaced
 * with the privacy address and shown as a link.
 */
using System;
using System.IO;

using AppKit;
using Foundation;

using Xamarin.Web.Installer;

namespace MacInstaller {
	[Register ("WizardPageEulaController")]
	public class WizardPageEulaController : WizardPageBaseController {
		const string BULLET_TEXT = "";
		const string PRIVACY_URL = "https://go.microsoft.com/fwlink/?LinkID=824704";
		static readonly string title = "Terms & Conditions";
		string eula;

		public WizardPageEulaController (IntPtr handle) : base (handle)
		{
			Initialize (WizardPages.Introduction, BULLET_TEXT, title);
		}

		[Export ("initWithCoder:")]
		public WizardPageEulaController (NSCoder coder) : base (coder)
		{
			Initialize (WizardPages.Introduction, BULLET_TEXT, title);
		}
		
		public WizardPageEulaController() : base ("WizardPageEula", NSBundle.MainBundle)
		{
			Initialize (WizardPages.Introduction, BULLET_TEXT, title);
		}

		[Outlet]
		NSButton AgreeToEula { get; set; }

		[Outlet]
		NSTextView EulaText { get; set; }

		[Outlet]
		NSTextField PrivacyLink { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (AgreeToEula != null) {
				AgreeToEula.Dispose ();
				AgreeToEula = null;
			}

			if (EulaText != null) {
				EulaText.Dispose ();
				EulaText = null;
			}

			if (PrivacyLink != null) {
				PrivacyLink.Dispose ();
				PrivacyLink = null;
			}
		}
		
		public new WizardPageEula View {
			get { return (WizardPageEula) base.View; }
		}

		/// <summary>
		/// Runs from every constructor, so the text is ready before AwakeFromNib. A missing
		/// resource throws InvalidOperationException and the controller cannot be built.
		/// </summary>
		protected override void Initialize (WizardPages kind, string bulletText, string pageTitle)
		{
			base.Initialize (kind, bulletText, pageTitle);

			Stream resource = null;
			try {
				resource = Utilities.GetManifestResourceStream (typeof (WizardPageEulaController).Assembly, "license.txt", "MacInstaller.Resources");
				if (resource == null) {
					throw new InvalidOperationException ("No EULA found");
				}

				using (var reader = new StreamReader (resource)) {
					eula = reader.ReadToEnd ();
				}
			} finally {
				if (resource != null) {
					resource.Close ();
				}
			}
		}
		
		public override void AwakeFromNib ()
		{
			// Selectable lets the link in the attributed text be clicked; the link text uses the
			// checkbox's font.
			PrivacyLink.Selectable = true;
			PrivacyLink.AttributedStringValue = PrivacyLink.StringValue.Replace ("@URL@", PRIVACY_URL).GetAttributedStringWithHyperlinks (AgreeToEula.Font);

			AgreeToEula.Activated += AgreeToEula_Activated;

			// Plain, read-only text with no automatic links or replacements, so the licence shows
			// exactly as read.
			EulaText.AutomaticLinkDetectionEnabled = false;
			EulaText.AutomaticSpellingCorrectionEnabled = false;
			EulaText.AutomaticTextReplacementEnabled = false;
			EulaText.Editable = false;
			EulaText.RichText = false;
			EulaText.Value = eula;
		}

		/// <summary>
		/// Back is disabled on this page, and Continue follows the checkbox, so a user returning
		/// here keeps their earlier choice.
		/// </summary>
		public override void Activated(bool returningFromErrorPage)
		{
			base.Activated (returningFromErrorPage);

			Owner.DisableGoBack ();
			ToggleContinueState ();
			AppDelegate.Instance.ChangeManualInstructionsMenuState (false);
		}

		void AgreeToEula_Activated (object sender, EventArgs e)
		{
			ToggleContinueState ();
		}

		void ToggleContinueState ()
		{
			if(AgreeToEula.State == NSCellStateValue.On) {
				Owner.EnableContinue ();
			} else {
				Owner.DisableContinue ();
			}
		}
	}
}
