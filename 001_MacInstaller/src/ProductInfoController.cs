/*
 * Shows a product row made of an optional checkbox, an icon and the product name followed by a
 * greyed version. Values given before the nib loads are kept in fields and applied in
 * AwakeFromNib; afterwards the setters write to the outlets on the main thread through
 * RunOnMainThread. A click on the checkbox, or a left-button release on the row view, raises
 * Clicked.
 */
using System;
using System.Text;

using Foundation;
using AppKit;
using CoreGraphics;

using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;

namespace MacInstaller {
	[Register ("ProductInfoController")]
	public class ProductInfoController : NSViewController {
		bool showCheck;
		string productName;
		string productVersion;
		bool isSelected;
		StringBuilder text;
		/// <summary>
		/// versionStart is -1 when there is no version to colour; otherwise it and versionLength
		/// mark the coloured range in text.
		/// </summary>
		int versionStart = -1, versionLength;
		NSImage icon;

		public NSColor VersionColor { get; set; } = NSColor.FromRgb (152,152,152);
		public NSColor DisabledColor { get; set; } = NSColor.LightGray;
		public NSColor EnabledColor { get; set; } = NSColor.Black;

		bool enabled = true;

		#region Constructors

		public ProductInfoController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public ProductInfoController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		public ProductInfoController () : base ("ProductInfo", NSBundle.MainBundle)
		{
			Initialize ();
		}

		/// <summary>
		/// The chained constructor loads the nib, but the check state is only stored here and is
		/// applied in AwakeFromNib when the checkbox is shown.
		/// </summary>
		public ProductInfoController (bool showCheck, string productName, string productVersion, bool isChecked = false) : this ()
		{
			this.showCheck = showCheck;
			SetInfo (productName, productVersion);
			isSelected = isChecked;
		}

		#endregion

		public event EventHandler Clicked;

		public bool IsSelected {
			get {
				// Reads the checkbox itself, so it is false before the nib is loaded even if
				// isChecked was passed.
				return Check == null ? false : Check.State == NSCellStateValue.On;
			}

			set {
				RunOnMainThread (() => {
					isSelected = value;
					if (Check == null)
						return;

					Check.State = value ? NSCellStateValue.On : NSCellStateValue.Off;
				});
			}
		}

		public NSImage IconImage {
			get {
				// Returns null until the Icon outlet exists, even though a value set earlier is
				// held in the icon field.
				return Icon == null ? null : Icon.Image;
			}

			set {
				RunOnMainThread (() => {
					if (Icon == null)
						icon = value;
					else
						Icon.Image = value;
				});
			}
		}

		public string Text {
			get {
				if (Info == null)
					return text == null ? String.Empty : text.ToString ();
				return Info.StringValue;
			}
		}

		public ISoftwareItem SoftwareItem { get; set; }

		public bool Enabled {
			get {
				return enabled;
			}

			set {
				enabled = value;
				SetEnabled ();
			}
		}

		new public ProductInfo View {
			get { return (ProductInfo)base.View; }
		}

		[Outlet]
		NSButton Check { get; set; }

		[Outlet]
		NSImageView Icon { get; set; }

		[Outlet]
		NSTextField Info { get; set; }

		// Shared initialization code
		void Initialize ()
		{
		}

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
			// Attaches this controller to the view so ProductInfo can forward clicks to it.
			View.Controller = this;
			if (icon != null)
				Icon.Image = icon;
			SetInfo (productName, productVersion);
			SetEnabled ();

			// With no checkbox, the icon and text move left by the checkbox width to close the
			// gap; a 20-point box moves an icon at X 24 to X 4.
			if (!showCheck) {
				nfloat checkWidth = Check.Frame.Width;
				Check.Hidden = true;
				Icon.Frame = new CGRect (Icon.Frame.X - checkWidth, Icon.Frame.Y, Icon.Frame.Width, Icon.Frame.Height);
				Info.Frame = new CGRect (Info.Frame.X - checkWidth, Info.Frame.Y, Info.Frame.Width, Info.Frame.Height);
			} else {
				IsSelected = isSelected;
				Check.Activated += (sender, e) => OnClicked ();
			}
		}

		public void SetInfo (string name, string version)
		{
			// Text is rebuilt only when the name or version changes (ordinal comparison); the call
			// from AwakeFromNib passes the same values and so only reapplies the stored text.
			if (String.Compare (name, productName, StringComparison.Ordinal) != 0 ||
				String.Compare (version, productVersion, StringComparison.Ordinal) != 0) {
				productName = name == null ? null : name.Trim ();
				productVersion = version == null ? null : version.Trim ();
				versionStart = -1;
				versionLength = 0;

				if (String.IsNullOrEmpty (productName))
					return;

				text = new StringBuilder (productName);
				if (!String.IsNullOrEmpty (productVersion)) {
					text.Append (' ');
					// The range starts at the separating space; for "Kit" and "2.1", text is "Kit
					// 2.1", versionStart is 3 and versionLength is 4.
					versionStart = text.Length - 1;
					text.Append (productVersion);
					versionLength = text.Length - versionStart;
				}
			}

			if (Info == null)
				return;

			if (versionStart < 0 || VersionColor == null) {
				Info.StringValue = text == null ? String.Empty : text.ToString ();
				return;
			}

			var attributedText = new NSMutableAttributedString (text.ToString ());
			attributedText.AddAttribute (NSStringAttributeKey.ForegroundColor, VersionColor, new NSRange (versionStart, versionLength));
			// After fitting the text, the view is widened to its right edge; a text field at X 40
			// that is 120 wide gives a view 160 wide.
			RunOnMainThread (() => {
				Info.AttributedStringValue = attributedText;
				Info.SizeToFit ();
				nfloat viewWidth = Info.Frame.X + Info.Frame.Width;
				View.Frame = new CGRect (View.Frame.X, View.Frame.Y, viewWidth, View.Frame.Height);
			});
		}

		public bool AcceptsFirstMouse (NSEvent theEvent)
		{
			return true;
		}

		public override void MouseUp (NSEvent theEvent)
		{
			// Clicks are ignored while disabled or for anything other than a left-button release.
			if (!enabled || theEvent.Type != NSEventType.LeftMouseUp)
				return;

			// The checkbox is toggled by hand here because the click landed on the row, not on the
			// button.
			Check.State = Check.State == NSCellStateValue.On ? NSCellStateValue.Off : NSCellStateValue.On;
			OnClicked ();
		}

		void OnClicked ()
		{
			if (Clicked == null)
				return;
			Clicked (this, EventArgs.Empty);
		}

		void SetEnabled ()
		{
			// Disabled text also changes colour from EnabledColor to DisabledColor.
			RunOnMainThread (() => {
				if (Check != null)
					Check.Enabled = enabled;
				if (Icon != null)
					Icon.Enabled = enabled;
				if (Info != null) {
					Info.Enabled = enabled;
					Info.TextColor = enabled ? EnabledColor : DisabledColor;
				}
			});
		}

		void RunOnMainThread (Action code)
		{
			// InvokeOnMainThread waits for the code to finish, so the setters that use this have
			// updated the controls before they return.
			using (ThreadWrapper.Get ()) {
				InvokeOnMainThread (() => code ());
			}
		}

		void ReleaseDesignerOutlets ()
		{
			if (Check != null) {
				Check.Dispose ();
				Check = null;
			}

			if (Icon != null) {
				Icon.Dispose ();
				Icon = null;
			}

			if (Info != null) {
				Info.Dispose ();
				Info = null;
			}
		}
	}
}
