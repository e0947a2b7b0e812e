/*
 * What the download service is doing with the current URL: fetching it, or checking a copy that
 * is already on disk.
 */
namespace Xamarin.Installer.Common
{
	public enum DownloadServiceOperationKind
	{
		Download,
		Verification
	}
}
