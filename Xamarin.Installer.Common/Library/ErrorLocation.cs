/*
 * The part of the installer an error posted to the error service comes from.
 */
namespace Xamarin.Installer.Common
{
	public enum ErrorLocation
	{
		Other,
		Unknown,
		DownloadService,
		TasksManager,
		Install
	}
}
