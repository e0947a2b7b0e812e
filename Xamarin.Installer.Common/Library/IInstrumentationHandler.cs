/*
 * Hook for test instrumentation of the installer; while one is set, the installer counts as
 * instrumented.
 */
namespace Xamarin.Installer.Common
{
	public interface IInstrumentationHandler
	{
	}
}
