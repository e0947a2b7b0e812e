using Foundation;

namespace MacInstaller
{
	partial class ProductSlideController
	{
		[Outlet]
		AppKit.NSImageView Background { get; set; }

		[Outlet]
		AppKit.NSImageView Chevron { get; set; }

		[Outlet]
		AppKit.NSTextField Header { get; set; }

		[Outlet]
		AppKit.NSTextField Description { get; set; }

		[Outlet]
		AppKit.NSTextField Link { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (Background != null) {
				Background.Dispose ();
				Background = null;
			}

			if (Chevron != null) {
				Chevron.Dispose ();
				Chevron = null;
			}

			if (Header != null) {
				Header.Dispose ();
				Header = null;
			}

			if (Description != null) {
				Description.Dispose ();
				Description = null;
			}

			if (Link != null) {
				Link.Dispose ();
				Link = null;
			}
		}
	}
}
