/*
 * Log data that carries the installation status of a status message, and the failure cause with
 * it, so a logger can report the status as data and not only as text.
 */
using System;

using Xamarin.Web.Installer.Reporting;

namespace Xamarin.Installer.Common.Data
{
	public class StatusLoggerData : ILoggerData
	{
		public StatusLoggerData (InstallationStatus status, InstallationFailureCause failureCause)
		{
			Status = status;
			FailureCause = failureCause;
			Data = status;
		}

		public InstallationStatus Status { get; private set; }
		public InstallationFailureCause FailureCause { get; private set; }

		public Type LoggerType { get; set; }
		public int LoggerId { get; set; }
		public object Data { get; set; }
	}
}
