using Foundation;

namespace MacInstaller
{
	partial class LicenseModalController
	{
		[Outlet]
		AppKit.NSButton ContinueButton { get; set; }

		[Outlet]
		AppKit.NSTextField Header { get; set; }

		[Outlet]
		AppKit.NSTextView LicenseText { get; set; }

		[Outlet]
		AppKit.NSButton QuitButton { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (ContinueButton != null) {
				ContinueButton.Dispose ();
				ContinueButton = null;
			}

			if (Header != null) {
				Header.Dispose ();
				Header = null;
			}

			if (LicenseText != null) {
				LicenseText.Dispose ();
				LicenseText = null;
			}

			if (QuitButton != null) {
				QuitButton.Dispose ();
				QuitButton = null;
			}
		}
	}
}
