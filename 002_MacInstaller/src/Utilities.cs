/*
 * Extends the shared installer utilities with macOS UI and lifecycle helpers. InitializeUI must
 * run first: it stores the menu item and factory delegates that the menu-state,
 * manual-instructions and exception-alert methods use later. InitializeInstaller and
 * ShutdownInstaller bracket a run, the latter reporting the final InstallationState to log and
 * analytics before stopping tasks, log writers and analytics. XcodeFinder runs a Spotlight
 * metadata query on a background task, starts it on the main thread and blocks until the finish
 * notification, a timeout or cancellation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AppKit;
using Foundation;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Reporting;

using Xamarin.Analytics;

namespace MacInstaller {
	public class Utilities : Xamarin.Web.Installer.Utilities {
		/// <summary>
		/// Created once and reused, so the error flag only affects the first window shown.
		/// </summary>
		static NSWindowController manualInstallationWindowController = null;
		static NSMenuItem ViewInstructionsMenu;

		static Func<bool, NSWindowController> createManualInstallationWindowController;
		static Func<Exception, NSViewController> createExceptionViewController;

		/// <summary>
		/// All three arguments are required; any null throws before anything is stored.
		/// </summary>
		public static void InitializeUI (NSMenuItem viewInstructionsMenu, Func<bool, NSWindowController> manualInstallationWindowCreator, Func<Exception, NSViewController> exceptionViewCreator)
		{
			if (viewInstructionsMenu == null)
				throw new ArgumentNullException ("viewInstructionsMenu");
			if (manualInstallationWindowCreator == null)
				throw new ArgumentNullException ("manualInstallationWindowCreator");
			if (exceptionViewCreator == null)
				throw new ArgumentNullException ("exceptionViewCreator");

			ViewInstructionsMenu = viewInstructionsMenu;
			createManualInstallationWindowController = manualInstallationWindowCreator;
			createExceptionViewController = exceptionViewCreator;
		}

		public static void ChangeManualInstructionsMenuState (bool enable)
		{
			// Quietly does nothing if InitializeUI has not run.
			if (ViewInstructionsMenu == null)
				return;
			
			NSApplication.SharedApplication.InvokeOnMainThread (() => {
				// Auto-enabling is switched off first; otherwise the menu would recompute the
				// item's state and override the explicit Enabled value.
				ViewInstructionsMenu.Menu.AutoEnablesItems = false;
				ViewInstructionsMenu.Enabled = enable;
			});
		}

		public static void ShowManualInstructionsWindow (bool error)
		{
			NSApplication.SharedApplication.InvokeOnMainThread (() => {
				if (manualInstallationWindowController == null) {
					manualInstallationWindowController = createManualInstallationWindowController (error);
				}
				manualInstallationWindowController.ShowWindow (manualInstallationWindowController);
			});
		}

		public static void ProcessUnhandledException (Exception ex, string info = null)
		{
			// Relies on InitializeUI having set the factory; the alert is modal and the app
			// terminates after it closes.
			var exceptionViewController = createExceptionViewController (ex);
			NSAlert alert = new NSAlert () {
				AccessoryView = exceptionViewController.View,
				AlertStyle = NSAlertStyle.Critical,
				MessageText = "Unhandled exception has been caught.",
				InformativeText = "Detailed exception information is shown below. Clicking the OK button will terminate the application.",
				ShowsHelp = false,
				ShowsSuppressionButton = false,
			};
			alert.RunModal ();
			NSRunningApplication.CurrentApplication.Terminate ();
		}
		const string AnonymizedHomeDirectory = "<USER_HOME>";

		public static void InitializeInstaller (AnalyticsEnable analyticsMode = AnalyticsEnable.AnalyticsUntilQuit)
		{
			try {
				// Log output replaces the user data path with the placeholder; failures to add the
				// mapping are ignored so startup continues.
				Log.AnonymizationMappings.TryAdd (UserApplicationDataPath, AnonymizedHomeDirectory);
			} catch {
				// Ignore
			}
			
			InitializeInstallerCommon (analyticsMode);
		}

		public static void ShutdownInstaller ()
		{
			var state = InstallationState.Instance;

			// The format inserts " not" only when some step did not complete, e.g. "All steps not
			// completed".
			Log.Info ("Done. All steps{0} completed. Failure: {1}; Status: {2}", state.AllStepsCompleted ? string.Empty : " not", state.Failure, state.Status);

			var eventAttributes = new Dictionary<string,object> (StringComparer.Ordinal) {
				{ "installerRunDuration", state.Duration },
			};

			Analytics.Event ("completedInstaller", eventAttributes);

			// A failed run is logged as Failed regardless of the status stored in state.
			if (state.Failure) {
				Analytics.Event ("installCrashed", eventAttributes);
				LogStatus (InstallationStatus.Failed, state.FailureCause);
			} else
				LogStatus (state.Status, state.FailureCause);

			if (!state.AllStepsCompleted) {
				// The cancellation event records the page where the user quit, falling back to
				// "unknown" when no page name was kept.
				if (Analytics.Enabled && (state.Status == InstallationStatus.Cancelled)) {
					string abortedPage = state.AbortedPageName;
					eventAttributes["abortedOnPage"] = string.IsNullOrEmpty (abortedPage) ? "unknown" : abortedPage;
					Analytics.Event ("installCancelled", eventAttributes);
				}

				// Any incomplete run also gets a Cancelled entry with analyticsOnly set, even when
				// it failed.
				LogStatus (InstallationStatus.Cancelled, InstallationFailureCause.None, analyticsOnly: true);
			}

			LogStatus (InstallationStatus.Done, state.FailureCause);

			// Teardown order: stop tasks, close log writers, pause 150 ms, then stop analytics
			// after all events above are sent.
			TasksManager.Instance.Stop ();
			Log.QuitWriters ();
			Thread.Sleep (150);
			Analytics.Stop ();
		}

		public static async Task<bool> IsXcodeRequired ()
		{
			var state = InstallationState.Instance;
			// Only items that are present and either pending install or already installed count;
			// CheckXcode runs only if one of them requires Xcode.
			var requiresXcode = state.SoftwareItems.Count (kvp => kvp.Value != null && (kvp.Value.NeedsInstall || kvp.Value.IsInstalled) && kvp.Value.Info.RequiresXcode) > 0;

			// True means Xcode is needed but was not found; false when nothing needs it or a copy
			// was detected.
			return requiresXcode && !await CheckXcode ();
		}

		static async Task<bool> CheckXcode ()
		{
			XcodeFinder finder = new XcodeFinder (InstallationState.Instance.CancellationToken);

			Log.Debug ("Starting Xcode detection");

			IList<XcodeFinder.XcodeInstance> xcodeInstances = await finder.Run ();
			// An empty result list means no Xcode was found.
			if (xcodeInstances?.Count < 1) {
				Log.Info ("Xcode must be installed.");
				return false;
			}

			Log.Debug ("Detected the following Xcode versions");
			foreach (var instance in xcodeInstances)
				Log.Debug (String.Format ("{0} (version {1})", instance.Path, instance.Version?.ToString () ?? instance.OriginalVersion));
			
			return true;
		}
	}

	public class XcodeFinder
	{
		public sealed class XcodeInstance
		{
			public XcodeInstance (string originalVersion, string path)
			{
				OriginalVersion = originalVersion;
				Path = path;

				Version v;
				// Version stays null when the raw string is empty or not a dotted number, while
				// OriginalVersion keeps it.
				if (!String.IsNullOrEmpty (originalVersion) && Version.TryParse (originalVersion, out v))
					Version = v;
			}

			public string OriginalVersion { get; private set; }
			public Version Version { get; private set; }
			public string Path { get; private set; }
		}

		const double DefaultQueryTimeoutSeconds = 30;
		
		/// <summary>
		/// Waiting for Spotlight results gives up after 30 seconds unless changed before Run.
		/// </summary>
		public TimeSpan QueryTimeout { get; set; } = TimeSpan.FromSeconds (DefaultQueryTimeoutSeconds);

		CancellationToken cancellationToken;
		ManualResetEventSlim finished;

		public XcodeFinder (CancellationToken cancellationToken)
		{
			this.cancellationToken = cancellationToken;
		}

		public async Task<IList<XcodeInstance>> Run ()
		{
			// A fresh event per Run, so a finder instance can be reused for another query.
			finished = new ManualResetEventSlim (false);

			return await Task.Run (Query, cancellationToken).ConfigureAwait (false);
		}

		/// <summary>
		/// Called on the finish notification; sets the event on both paths so the waiting Query
		/// thread wakes even with no results.
		/// </summary>
		void QueryFinished (NSNotification notification, NSMetadataQuery query, IList<XcodeInstance> xcodeInstances)
		{
			query.StopQuery ();

			if (query.ResultCount <= 0) {
				finished.Set ();
				return;
			}

			foreach (NSMetadataItem item in query.Results) {
				var version = item.ValueForAttribute ("kMDItemVersion") as NSString;

				xcodeInstances.Add (new XcodeInstance ((string)version, (string)item.Path));
			}
			finished.Set ();
		}

		List<XcodeInstance> Query ()
		{
			List<XcodeInstance> xcodeInstances = new List<XcodeInstance> ();
			var query = new NSMetadataQuery ();

			query.Predicate = NSPredicate.FromFormat ("kMDItemCFBundleIdentifier = 'com.apple.dt.Xcode'");
			// The observer is scoped to this query object, so notifications from other queries are
			// not received.
			NSObject observer = NSNotificationCenter.DefaultCenter.AddObserver (NSMetadataQuery.DidFinishGatheringNotification, obj => QueryFinished (obj, query, xcodeInstances), query);

			// The query is started on the main thread while this background thread blocks on the
			// event.
			NSApplication.SharedApplication.InvokeOnMainThread (() => {
				query.StartQuery ();
			});

			// On timeout or partial completion the list may be empty or incomplete; a cancelled
			// token throws instead. In every case the observer is removed and the query stopped.
			try {
				if (!finished.Wait (QueryTimeout, cancellationToken))
					return xcodeInstances;
			} finally {
				NSNotificationCenter.DefaultCenter.RemoveObserver (observer);
				NSApplication.SharedApplication.InvokeOnMainThread (() => {
					query.StopQuery ();
				});
			}

			return xcodeInstances;
		}
	}
} // namespace MacInstaller
