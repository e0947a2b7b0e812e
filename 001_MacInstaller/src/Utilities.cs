/*
 * Mac-specific additions to the shared installer utilities. Startup registers a log anonymisation
 * mapping before the common initialisation. Shutdown logs the outcome, sends analytics events,
 * writes installation status records, and then stops tasks, log writers and analytics in that
 * order. An Xcode check tells whether a selected item still needs Xcode.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using AppKit;
using Foundation;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;

using Xamarin.Web.Installer;

namespace MacInstaller
{
    public class Utilities : Xamarin.Web.Installer.Utilities
    {
        static public void InitializeInstaller (AnalyticsEnable analyticsMode = AnalyticsEnable.Enabled)
        {
            try {
                // Any failure while adding the mapping is swallowed so startup continues.
                Log.AnonymizationMappings.TryAdd (Xamarin.Web.Installer.Utilities.UserApplicationDataPath, "<USER_HOME>");
            } catch {
            }
            InitializeInstallerCommon ();
        }

        static public void ShutdownInstaller ()
        {
            InstallationState state = InstallationState.Instance;

            Log.Info ("Done. All steps{0} completed. Failure: {1}; Status: {2}", state.AllStepsCompleted ? "" : " not", state.Failure, state.Status);
            var payload = new Dictionary<string, object> (StringComparer.Ordinal){
                { "installerRunDuration", state.Duration }
            };
            Analytics.Event ("completedInstaller", payload);
            // A failure is recorded as Crash, otherwise the state's own status. An unfinished run
            // adds an Abort record, and installCancelled is sent only with analytics on and status
            // Abort. A Complete record is always written last, so up to three records result.
            if (state.Failure) {
                Analytics.Event ("installCrashed", payload);
                LogStatus (Reporting.InstallationStatus.Crash, state.FailureCause, null, false);
            } else
                LogStatus (state.Status, state.FailureCause, null, false);
            if (!state.AllStepsCompleted) {
                if (Analytics.Enabled && state.Status == Reporting.InstallationStatus.Abort) {
                    var abortedOn = state.AbortedPageName;
                    payload ["abortedOnPage"] = String.IsNullOrEmpty (abortedOn) ? "unknown" : abortedOn;
                    Analytics.Event ("installCancelled", payload);
                }

                LogStatus (Reporting.InstallationStatus.Abort, default (Reporting.InstallationFailureCause), null);
            }
            LogStatus (Reporting.InstallationStatus.Complete, state.FailureCause, null, false);

            TasksManager.Instance.Stop ();
            Log.QuitWriters ();
            Thread.Sleep (150);

            Analytics.Stop ();
        }

        public static bool IsXcodeRequired ()
        {
            // Counts items that need installing and whose info requires Xcode; null items are
            // skipped.
            int xcodeRequiredCount = InstallationState.Instance.SoftwareItems.Count (kvp => {
                var item = kvp.Value;
                return (item != null && item.NeedsInstall && item.Info.RequiresXcode);
            });

            // True means Xcode is needed but not found, not merely that it is needed.
            if (xcodeRequiredCount > 0)
                return !CheckXcode ();
            return false;
        }

        static bool CheckXcode ()
        {
            // Looks for /Applications/Xcode.app, then /Developer/Applications/Xcode.app.
            string xcodeBundle = Path.Combine ("Applications", "Xcode.app");

            if (Directory.Exists (Path.Combine (Path.DirectorySeparatorChar.ToString (), xcodeBundle)))
                return true;

            if (Directory.Exists (Path.Combine ("/Developer", xcodeBundle)))
                return true;

            Log.Info ("Xcode must be installed.");
            return false;
        }
    }
}
