/*
 * Configures the IDE component by supplying its product name, icon, server name, application
 * bundle path under /Applications and executable name. The detection and install behaviour comes
 * from XamarinIDEBase.
 */
namespace Xamarin.Web.Installer.Installer
{
	public class MonoDevelopSoftwareItem : XamarinIDEBase
	{
		public MonoDevelopSoftwareItem ()
			: base ()
		{
		}

		protected override string ProductName {
			get { return "Xamarin Studio"; }
		}

		protected override string IconBaseName {
			get { return "icon-row-xs"; }
		}

		public override string ShortServerName {
			get {
				return "Xamarin";
			}
		}

		protected override string BasePath {
			get { return "/Applications/Xamarin Studio.app"; }
		}

		protected override string ExecutableName {
			get {
				return "XamarinStudio";
			}
		}
	}
}
