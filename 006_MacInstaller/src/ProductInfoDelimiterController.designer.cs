using Foundation;

namespace MacInstaller
{
	partial class ProductInfoDelimiterController
	{
		[Outlet]
		AppKit.NSTextField Info { get; set; }

		[Outlet]
		AppKit.NSBox Line { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (Info != null) {
				Info.Dispose ();
				Info = null;
			}

			if (Line != null) {
				Line.Dispose ();
				Line = null;
			}
		}
	}
}
