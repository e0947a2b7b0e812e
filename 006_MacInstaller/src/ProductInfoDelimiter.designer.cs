using Foundation;

namespace MacInstaller
{
	partial class ProductInfoDelimiter
	{
		void ReleaseDesignerOutlets ()
		{
		}
	}
}
