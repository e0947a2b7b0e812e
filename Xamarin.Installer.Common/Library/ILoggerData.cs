/*
 * Extra structured data attached to a log message, such as a component's report item, together
 * with the logger type and logger id it is meant for.
 */
using System;

namespace Xamarin.Installer.Common
{
	public interface ILoggerData
	{
		Type LoggerType { get; set; }
		int LoggerId { get; set; }
		object Data { get; set; }
	}
}
