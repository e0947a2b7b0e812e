/*
 * Receives progress messages while the installer collects the download URLs of the manifest: a
 * phase as each stage starts, and a warning for anything skipped.
 */
namespace Xamarin.Installer.Common
{
	public interface IGatherUrlsMonitor
	{
		void Phase (string message);
		void Warning (string message);
	}
}
