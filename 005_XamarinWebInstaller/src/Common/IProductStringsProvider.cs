/*
 * Names that differ between installer products: where the manifest and sizes files are
 * downloaded from and embedded under, the product's name and the installer flavor, which also
 * names the installer's cache and log folders.
 */
namespace Xamarin.Web.Installer.Common
{
	public interface IProductStringsProvider
	{
		string ManifestDownloadRelativeURL { get; }
		string SizesDownloadRelativeURL { get; }
		string ManifestResourceNamespace { get; }
		string SizesResourceName { get; }
		string ManifestResourceName { get; }
		string ProductName { get; }
		string InstallerFlavorName { get; }
	}
}
