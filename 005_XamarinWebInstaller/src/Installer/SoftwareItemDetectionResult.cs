/*
 * Outcome of checking whether one software item is on the machine: not yet checked, being checked,
 * up to date, out of date with extra information to show, missing or out of date, or the check
 * failed.
 */
namespace Xamarin.Web.Installer.Installer
{
	public enum SoftwareItemDetectionResult
	{
		Unknown,
		InProgress,
		Present,
		Notice,
		Missing,
		Failed
	}
}
