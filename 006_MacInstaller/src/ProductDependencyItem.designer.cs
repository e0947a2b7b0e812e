using Foundation;

namespace MacInstaller
{
	partial class ProductDependencyItem
	{
		void ReleaseDesignerOutlets ()
		{
		}
	}
}
