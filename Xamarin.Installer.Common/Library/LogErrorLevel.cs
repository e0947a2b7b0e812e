/*
 * Severity of a log message, from least to most severe. Loggers compare it with their trigger
 * level, so the order of the members matters; the member names are what log lines print.
 */
namespace Xamarin.Installer.Common
{
	public enum LogErrorLevel : short
	{
		Debug,
		Info,
		Warning,
		Error,
		Exception
	}
}
