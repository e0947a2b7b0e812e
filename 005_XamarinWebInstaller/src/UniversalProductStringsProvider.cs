/*
 * Supplies fixed relative download paths and resource names for the installation manifest and
 * sizes files, along with the product and flavour names. Only the resource namespace depends on
 * the platform passed to the constructor.
 */
using Xamarin.Web.Installer.Common;

namespace Xamarin.Web.Installer
{
    public class UniversalProductStringsProvider : IProductStringsProvider
    {
        public UniversalProductStringsProvider(System.PlatformID platform)
        {
            this.ManifestDownloadRelativeURL = "Mac/Universal/InstallationManifest.xml";
            this.SizesDownloadRelativeURL = "Mac/Universal/InstallationSizes.xml";
            // MacOSX and Unix share the Mac namespace; every other PlatformID value, Windows
            // included, gets the Windows one.
            switch (platform)
            {
                case System.PlatformID.MacOSX:
                case System.PlatformID.Unix:
                    this.ManifestResourceNamespace = "MacInstaller.Resources";
                    break;
                default:
                    this.ManifestResourceNamespace = "WindowsInstaller.resources";
                    break;
            }
        }

        public string ManifestDownloadRelativeURL { get; private set; }
        public string SizesDownloadRelativeURL { get; private set; }
        public string ManifestResourceNamespace { get; private set; }
        public string SizesResourceName { get { return Constants.InstallationSizesResourceName; } }
        public string ManifestResourceName { get { return Constants.InstallationManifestResourceName; } }
        public string ProductName { get { return Constants.ProductName; } }
        public string InstallerFlavorName { get { return "Universal"; } }
    }
}
