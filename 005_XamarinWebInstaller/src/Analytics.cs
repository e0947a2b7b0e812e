/*
 * Creates, opts in and starts one telemetry session when the class is first used; Stop disposes
 * it.
 */
using Microsoft.VisualStudio.Telemetry;
using System;

namespace Xamarin.Web.Installer
{
	public static class Analytics
	{
		/// <summary>
		/// Null if creation itself throws; Stop tolerates that.
		/// </summary>
		public static readonly TelemetrySession session;

		static Analytics ()
		{
			try {
				session = TelemetryService.CreateAndGetDefaultSession(null, "YOUR_TELEMETRY_APP_ID");
				session.IsOptedIn = true;
				session.Start ();
			} catch (Exception ex) {
				Log.Exception ("Failed to generate a telemetry session", ex);
			}
		}

		public static void Stop ()
		{
			session?.Dispose ();
		}
	}
}
