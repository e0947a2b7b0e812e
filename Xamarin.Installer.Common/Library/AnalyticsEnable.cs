/*
 * How the installer sets up usage analytics when it starts: turned on, or as the user's stored
 * choice says.
 */
namespace Xamarin.Installer.Common
{
	public enum AnalyticsEnable
	{
		Enabled,
		Set
	}
}
