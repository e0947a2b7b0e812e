/*
 * Shows a license in a window whose nib title holds an @NAME@ placeholder. The license name, text
 * and format can be given before the nib loads; AwakeFromNib then saves the original title, wires
 * the Close button and displays them. Later SetLicense calls refresh the loaded window directly.
 */
using System;
using Foundation;
using AppKit;
using CoreGraphics;

namespace MacInstaller {
	[Register ("LicenseWindowController")]
	public class LicenseWindowController : NSWindowController {
		string licenseText;
		string name;
		bool isRTF;
		string origTitle;
		
		#region Constructors

		public LicenseWindowController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public LicenseWindowController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		public LicenseWindowController (string name, string licenseText, bool isRTF) : base ("LicenseWindow")
		{
			// The window is not loaded yet, so SetLicense only stores the values and AwakeFromNib
			// displays them.
			SetLicense (name, licenseText, isRTF);
			Initialize ();
		}

		#endregion

		new public LicenseWindow Window {
			get { return (LicenseWindow)base.Window; }
		}

		[Outlet]
		NSButton CloseButton { get; set; }

		[Outlet]
		NSTextView License { get; set; }

		// Shared initialization code
		void Initialize ()
		{
		}

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
			origTitle = Window.Title;
			CloseButton.Activated += (sender, e) => Window.Close ();
			UpdateContent ();
		}

		/// <summary>
		/// Null or empty name or text throws before any field changes, so a rejected call leaves
		/// the previous license shown.
		/// </summary>
		public void SetLicense (string name, string licenseText, bool isRTF)
		{
			if (String.IsNullOrEmpty (name))
				throw new ArgumentException ("must not be null or empty", "name");
			if (String.IsNullOrEmpty (licenseText))
				throw new ArgumentException ("must not be null or empty", "licenseText");
			
			this.licenseText = licenseText;
			this.name = name;
			this.isRTF = isRTF;

			if (IsWindowLoaded) {
				UpdateContent ();
			}
		}

		void UpdateContent ()
		{
			// For example, a nib title "@NAME@ License" with name "Kit" becomes "Kit License".
			Window.Title = origTitle.Replace ("@NAME@", name);
			License.Value = licenseText;
			License.RichText = isRTF;
		}

		void ReleaseDesignerOutlets ()
		{
			if (License != null) {
				License.Dispose ();
				License = null;
			}

			if (CloseButton != null) {
				CloseButton.Dispose ();
				CloseButton = null;
			}
		}
	}
}
