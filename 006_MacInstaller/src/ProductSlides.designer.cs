using Foundation;

namespace MacInstaller
{
	partial class ProductSlides
	{
		void ReleaseDesignerOutlets ()
		{
		}
	}
}
