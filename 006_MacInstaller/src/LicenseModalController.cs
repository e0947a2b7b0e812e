/*
 * Drives the license modal loaded from the LicenseModal XIB. AwakeFromNib fills in the localized
 * header, button titles and license text, with privacy and license-terms links taken from FWLink,
 * then styles that text. Both buttons and Close report back only through the Quit and Continue
 * events, so the owner subscribes to them before showing the view. ViewDidAppear removes resizing
 * from the hosting window.
 */
using System;

using AppKit;
using Foundation;

using Mono.Unix;

using Xamarin.Web.Installer;

namespace MacInstaller
{
	#region Licence Modal Controller

	[Register ("LicenseModalController")]
	public partial class LicenseModalController : NSViewController
	{
		#region Private Constants

		static readonly string PRIVACY_URL = FWLink.PrivacyStatement;
		static readonly string LICENSE_URL = FWLink.LicenseTerms;
		static readonly string HEADER_STRING = string.Format (Catalog.GetString ("Thank you for downloading {0}"), "Visual Studio");
		/// <summary>
		/// The two URLs are formatted into &lt;url|label&gt; markup, which
		/// GetAttributedStringWithHyperlinks reads later in AwakeFromNib.
		/// </summary>
		static readonly string LICENSE_STRING = string.Format (Catalog.GetString ("To learn more about privacy, see the <{0}|Microsoft Privacy Statement>\nBy continuing, you agree to the <{1}|License Terms>"), PRIVACY_URL, LICENSE_URL);

		#endregion

		#region Constructors

		// Called when created from unmanaged code
		public LicenseModalController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public LicenseModalController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		// Call to load from the XIB/NIB file
		public LicenseModalController () : base ("LicenseModal", NSBundle.MainBundle)
		{
			Initialize ();
		}

		// Shared initialization code
		void Initialize ()
		{
		}

		#endregion

		//strongly typed view accessor
		public new LicenseModal View {
			get {
				return (LicenseModal)base.View;
			}
		}

		#region Public Events

		public event EventHandler Quit;
		public event EventHandler Continue;

		#endregion

		#region Override Methods

		public override void AwakeFromNib ()
		{
			// Update controls with values from translations
			Header.StringValue = HEADER_STRING;
			ContinueButton.Title = Catalog.GetString ("Continue");
			QuitButton.Title = Catalog.GetString ("Quit");

			// Add links to the EULA text
			var attributeString = new NSMutableAttributedString (LicenseText.AttributedString);
			// Replacing the whole range, rather than building a new string, lets the new
			// characters inherit the XIB text's existing attributes.
			attributeString.Replace (new NSRange (0, LicenseText.AttributedString.Length), LICENSE_STRING);

			var linkAttributes = new NSMutableDictionary (LicenseText.LinkTextAttributes);
			// This colour only takes effect through LinkTextAttributes, which is assigned after
			// the linked text is stored.
			linkAttributes.SetValueForKey (NSColor.FromRgb (32, 188, 239), NSStringAttributeKey.ForegroundColor);

			LicenseText.TextStorage.SetString (attributeString.GetAttributedStringWithHyperlinks ());
			LicenseText.LinkTextAttributes = linkAttributes;

			// Adjust line spacing
			var paragraphStyle = new NSMutableParagraphStyle ();
			paragraphStyle.LineHeightMultiple = 1.18f;

			LicenseText.DefaultParagraphStyle = paragraphStyle;
			// DefaultParagraphStyle affects only text added later, so the already stored text also
			// gets the style across its full length.
			LicenseText.TextStorage.AddAttribute (NSStringAttributeKey.ParagraphStyle, paragraphStyle, new NSRange (0, LicenseText.TextStorage.Length));
		}

		public override void ViewDidAppear ()
		{
			base.ViewDidAppear ();

			// This is a modal window we don't want resized
			View.Window.StyleMask &= ~NSWindowStyle.Resizable;
		}

		#endregion

		#region Private Methods

		[Action ("QuitPressed:")]
		void QuitPressed (NSObject sender)
		{
			Quit (this, new EventArgs ());
		}

		[Action ("ContinuePressed:")]
		void ContinuePressed (NSObject sender)
		{
			Continue (this, new EventArgs ());
		}

		#endregion

		#region Public Methods

		public void Close ()
		{
			// Close raises Continue, exactly as pressing the Continue button does.
			Continue (this, new EventArgs ());
		}

		#endregion
	}

	#endregion
}
