/*
 * Why an installation failed, reported with a failed status.
 */
namespace Xamarin.Web.Installer.Reporting
{
	public enum InstallationFailureCause : short
	{
		Other = 0
	}
}
