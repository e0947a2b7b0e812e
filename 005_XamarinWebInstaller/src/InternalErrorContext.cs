/*
 * Properties start unset and are all freely settable; DataIsFilePath tells whether Data holds text
 * or a file path.
 */
using System;
using System.Collections.Generic;

namespace Xamarin.Web.Installer
{
	// Simple IErrorContext implementation that carries an error level and its associated data to the logger.
	internal sealed class InternalErrorContext : IErrorContext
	{
		public InternalErrorContext ()
		{
		}

		#region IErrorContext implementation

		public LogErrorLevel Level { get; set; }

		public List<ILoggerData> LoggerData { get; set; }

		public string Data { get; set; }

		public bool DataIsFilePath { get; set; }

		public Exception Exception { get; set; }

		#endregion
	}
}
