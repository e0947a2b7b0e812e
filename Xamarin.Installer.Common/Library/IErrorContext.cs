/*
 * One queued log message as loggers receive it: its level, its text (or the path of a file whose
 * contents are the text), and the extra data and exception that came with it.
 */
using System;
using System.Collections.Generic;

namespace Xamarin.Installer.Common
{
	public interface IErrorContext
	{
		LogErrorLevel Level { get; set; }
		List<ILoggerData> LoggerData { get; set; }
		string Data { get; set; }
		bool DataIsFilePath { get; set; }
		Exception Exception { get; set; }
	}
}
