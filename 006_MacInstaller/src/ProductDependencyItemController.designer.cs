using Foundation;

namespace MacInstaller
{
	partial class ProductDependencyItemController
	{
		[Outlet]
		AppKit.NSButton Name { get; set; }

		[Outlet]
		AppKit.NSTextField Size { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (Name != null) {
				Name.Dispose ();
				Name = null;
			}

			if (Size != null) {
				Size.Dispose ();
				Size = null;
			}
		}
	}
}
