/*
 * Shows a named license, plain or RTF, in a centered window from the LicenseWindow nib. SetLicense
 * stores the text and refreshes only once the window is loaded. AwakeFromNib saves the nib's title
 * template and then does the first refresh, so text may be set before or after loading.
 */
using System;

using AppKit;
using Foundation;
using CoreGraphics;

using Xamarin.Web.Installer;

namespace MacInstaller
{
	[Register ("LicenseWindowController")]
	public class LicenseWindowController : NSWindowController
	{
		string licenseText;
		string name;
		bool isRTF;
		
		public LicenseWindowController (IntPtr handle)
			: base (handle)
		{
			Initialize ();
		}
		
		[Export ("initWithCoder:")]
		public LicenseWindowController (NSCoder coder)
		    : base (coder)
		{
			Initialize ();
		}
		
		/// <summary>
		/// The license is stored before the nib loads; UpdateContent waits for AwakeFromNib.
		/// </summary>
		public LicenseWindowController (string name, string licenseText, bool isRTF)
			: base ("LicenseWindow")
		{
			SetLicense (name, licenseText, isRTF);
			Initialize ();
		}
		
		[Outlet]
		NSButton CloseButton { get; set; }

		[Outlet]
		NSTextView License { get; set; }
		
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
		
		public new LicenseWindow Window {
			get { return (LicenseWindow) base.Window; }
		}

		string origTitle;
		
		void Initialize ()
		{
		}
		
		public override void  AwakeFromNib ()
		{
			base.AwakeFromNib ();
			Window.Center ();

			// Kept so each UpdateContent substitutes into the original template rather than an
			// already-replaced title.
			origTitle = Window.Title;
			CloseButton.Activated += (sender, e) => Window.Close ();

			UpdateContent ();
		}
		
		/// <summary>
		/// A null or empty name or text throws before anything is stored, so earlier content stays.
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
			
			if (IsWindowLoaded)
				UpdateContent ();
		}

		void UpdateContent ()
		{
			// Example: a nib title License for @NAME@ with name Sample gives License for Sample.
			Window.Title = origTitle.Replace ("@NAME@", name);
			// Value is set before RichText is switched; rich text then replaces it as read from its markup.
			License.Value = licenseText;
			License.RichText = isRTF;
			if (isRTF)
				License.ReplaceRtfInRange (new NSRange (0, License.Value.Length), NSData.FromString (licenseText));
		}
	}
}
