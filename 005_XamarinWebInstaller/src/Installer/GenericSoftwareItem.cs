/*
 * Fallback item with a generic icon and an unknown server name, whose NeedsUpdate always reports
 * that an update is needed.
 */
namespace Xamarin.Web.Installer.Installer
{
	public class GenericSoftwareItem : BaseSoftwareItem
	{
		protected override string IconBaseName {
			get {
				return "generic";
			}
		}

		public override string ShortServerName {
			get {
				return "Unknown";
			}
		}
		
		public override bool NeedsUpdate ()
		{
			return true;
		}
	}
}
