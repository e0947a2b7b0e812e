/*
 * Wraps one component's name, version and installed state as a report item in Data, ready to hand
 * to a logger.
 */
using System;

using Xamarin.Web.Installer.Reporting.Models;

namespace Xamarin.Web.Installer
{
	public class ComponentLoggerData : ILoggerData
	{
		/// <summary>
		/// A null or empty name throws ArgumentException, and a null version becomes an empty
		/// string. The installed flag is kept as bool.ToString text, "True" or "False"; LoggerType
		/// and LoggerId are left unset.
		/// </summary>
		public ComponentLoggerData (string name, string version, bool isInstalled)
		{
			if (String.IsNullOrEmpty (name))
				throw new ArgumentException ("name");

			if (version == null)
				version = String.Empty;

			Data = new ReportItem {
				CName = name,
				CVer = version,
				CPre = isInstalled.ToString ()
			};
		}

		public Type LoggerType { get; set; }
		public int LoggerId { get; set; }
		public object Data { get; set; }
	}
}
