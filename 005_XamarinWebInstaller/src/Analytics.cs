/*
 * Creates, opts in and starts one telemetry session when the class is first used; Stop disposes
 * it.
 */
using Microsoft.VisualStudio.Telemetry;
using System;
using System.Collections.Generic;
using System.Linq;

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
				session.Posted += (sender, e) => Log.Debug ("Telemetry {0}", e);
			} catch (Exception ex) {
				Log.Exception ("Failed to generate a telemetry session", ex);
			}
		}

		public static bool Enabled {
			get { return session != null && session.IsOptedIn; }
		}

		public static void Event (string name, IDictionary<string, object> payload)
		{
			session?.PostOperation (name, TelemetryResult.Success, payload == null ? null : String.Join (", ", payload.Select (kvp => kvp.Key + "=" + kvp.Value)));
		}

		public static void Stop ()
		{
			session?.Dispose ();
		}
	}
}
