/*
 * Overall state of an installation run, as logged, reported and kept in the installation state.
 * The values are reported as numbers (see MiscExtensions.AsString and AsInstallationStatus), so
 * they are fixed.
 */
namespace Xamarin.Web.Installer.Reporting
{
	public enum InstallationStatus : short
	{
		InvalidStatus = 0,
		InProgress = 1,
		Successful = 2,
		Failed = 3,
		AbortedByUser = 4,
		UnhandledException = 5,
		Completed = 6,
		// The names the UI gives the same states.
		Success = Successful,
		Failure = Failed,
		Abort = AbortedByUser,
		Crash = UnhandledException,
		Complete = Completed
	}
}
