using Foundation;

namespace MacInstaller
{
	partial class ProductSlide
	{
		void ReleaseDesignerOutlets ()
		{
		}
	}
}
