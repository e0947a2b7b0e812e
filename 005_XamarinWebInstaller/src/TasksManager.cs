/*
 * Drives the installer's startup and background work through one shared instance. Start loads the
 * embedded manifest straight away, then on a long-running task checks connectivity, loads the
 * downloaded manifest and sizes into InstallationState, and runs DetectComponents. The outcome is
 * published through InitialTask, a TaskCompletionSource-backed task, and InitialTaskProgress is
 * raised for each status message along the way. DetectComponents calls ComponentDetector for each
 * software item; that method records a detection result, queues items that carry a licence, and
 * logs versions through LogComponent. Afterwards IsThereEnoughSpace gates StartDownloads,
 * WaitForTask turns a task's end state into a bool plus status and error posts, and Stop cancels
 * the shared token that these tasks use.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Telemetry;
using Xamarin.Installer.Common;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Common;
using Xamarin.Web.Installer.Reporting;
using Extensions = Xamarin.Installer.Common.Extensions;

namespace Xamarin.Web.Installer
{
    public class TasksManager
    {
        /// <summary>
        /// Sentinel meaning "no usable version"; LogComponent substitutes it when a version string
        /// does not parse.
        /// </summary>
        static readonly Version nullVersion = new Version (0, 0, 0, 0);

        const double DETECTION_WAIT_TIMEOUT = 5;

        /// <summary>
        /// Backs InitialTask. Every completion uses a TrySet call, so whichever outcome is set
        /// first wins and later attempts are ignored.
        /// </summary>
        TaskCompletionSource<bool> initialTaskCompletionSource;
        /// <summary>
        /// The private constructor together with this static field make Instance the only
        /// TasksManager.
        /// </summary>
        static TasksManager instance = new TasksManager ();
        TasksManager ()
        {
        }


        public event Action<string> InitialTaskProgress;
        public static TasksManager Instance {
            get { return instance; }
        }

        public Task InitialTask { get; private set; }
        public DownloadService DownloadService { get; private set; }

        public void Start ()
        {
            InstallationState state = InstallationState.Instance;
            // Routes exceptions from tasks that nobody waited on to UnhandledTaskException, so
            // they are logged and posted rather than lost.
            TaskScheduler.UnobservedTaskException += UnhandledTaskException;

            DownloadService = DownloadService.Instance;

            initialTaskCompletionSource = new TaskCompletionSource<bool> ();
            InitialTask = initialTaskCompletionSource.Task;

            // The fallback runs once here, before the background task starts, and again below when
            // connectivity is missing.
            Utilities.FallBackToEmbeddedManifest(state);

            Task.Factory.StartNew (e => {
                using (ThreadWrapper.Get ())
                {
                    try {
                        // When offline, DoDetectNetworkConnectivity has already completed
                        // InitialTask with false, so returning here keeps that result and skips
                        // manifest loading and detection.
                        if (!DoDetectNetworkConnectivity (initialTaskCompletionSource)) {
                            Log.Info ("No network connectivity. Falling back to embedded manifest. Software might be " +
                                      "older versions than currently published!");
                            Analytics.session.PostOperation ("xamarininstaller/taskmanager/no_network", TelemetryResult.UserFault);
                            Utilities.FallBackToEmbeddedManifest (state);
                            return;
                        }

                        // The manifest, sizes and detection are loaded only when items are not
                        // already loaded; either way the task then reports "Success!" and a true
                        // result.
                        if (!state.ItemsLoaded) {
                            OnInitialTaskProgress (GettextHelper.GetString ("Warming up the registers…"));
                            state.SetInstallationPath (Utilities.GetInstallerManifest(), force: false);
                            state.InstallationSizes = Utilities.GetInstallationSizes ();
                            DetectComponents ();
                        }

                        OnInitialTaskProgress (GettextHelper.GetString ("Success!"));
                        initialTaskCompletionSource.TrySetResult (true);
                        Analytics.session.PostOperation ("xamarininstaller/taskmanager/manifest", TelemetryResult.Success);
                    } catch (Exception ex) {
                        initialTaskCompletionSource.TrySetException (ex);
                        Log.Exception ("We ran into an issue with the installer", ex);
                    }
                }
            }, state.CancellationToken, TaskCreationOptions.LongRunning).ContinueWith (t => {
                // Maps the outer task's own end state onto InitialTask; because of the TrySet
                // calls, this has no effect if the body already completed it.
                if (t.IsFaulted) {
                    if (t.Exception != null)
                        initialTaskCompletionSource.TrySetException (t.Exception);
                    else
                        initialTaskCompletionSource.TrySetResult (false);
                } else if (t.IsCanceled)
                    initialTaskCompletionSource.TrySetCanceled ();
            }, state.CancellationToken);
        }

        void OnInitialTaskProgress (string message)
        {
            if (InitialTaskProgress == null)
                return;

            InitialTaskProgress (message);
        }

        /// <summary>
        /// Loads the current manifest into InstallationState and reports each stage to the monitor.
        /// It then walks the software items, giving one phase message per item and a warning for
        /// each null entry.
        /// </summary>
        public List<Tuple<string, string>> GatherUrls (IGatherUrlsMonitor monitor)
        {
            if (monitor == null) {
                throw new ArgumentNullException ("monitor");
            }

            var ret = new List<Tuple<string, string>> ();
            InstallationState state = InstallationState.Instance;

            monitor.Phase ("downloading manifest");
            string manifestFile = Utilities.GetInstallerManifest ();
            monitor.Phase ("setting up instance to use the manifest");
            state.SetInstallationPath (manifestFile, false);

            foreach (var item in state.SoftwareItems)
            {
                var si = item.Value;

                if (si == null) {
                    monitor.Warning ("Empty value in software item collection");
                    continue;
                }

                monitor.Phase (String.Format ("collecting URLs from software item '{0}'", si.Name));
            }

            return ret;
        }

        // This exception handler will catch exceptions that happens on different threads (not the main thread)
        // specially those exceptions raised in background task download/installation
        void UnhandledTaskException (object sender, UnobservedTaskExceptionEventArgs e)
        {
            // An exception that another handler has already marked as observed is skipped, so only
            // unhandled ones are logged and posted.
            if (e.Observed)
                return;

            Log.Exception ("We ran into an issue with the installation.", e.Exception);
            ErrorService.Instance.Post (GettextHelper.GetString ("We ran into an issue with the installation"),
                ErrorLocation.TasksManager, e.Exception);
        }

        /// <summary>
        /// Returns true when the web is reachable. Otherwise it completes tcs with false, posts a
        /// user-facing error, logs the run as aborted by the user and returns false. The loop body
        /// always returns, so reachability is checked once.
        /// </summary>
        bool DoDetectNetworkConnectivity (TaskCompletionSource<bool> tcs)
        {
            OnInitialTaskProgress (GettextHelper.GetString ("Checking internet connection…"));
            while (!Utilities.IsWebReachable ()) {
                // TrySetResult fails only when tcs already has an outcome; that case is logged
                // rather than thrown.
                if (!tcs.TrySetResult (false)) {
                    Log.Error ("Network not reachable, failed to set task status.");
                }

                ErrorService.Instance.Post (GettextHelper.GetString ("Network is not reachable"), ErrorLocation.TasksManager,
                    detail: GettextHelper.GetString ("Installer wasn't able to reach Xamarin servers. Please try again later."));

                Utilities.LogStatus (InstallationStatus.AbortedByUser);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true only when the task ran to completion. A faulted or cancelled task, a
        /// cancelled wait, or an ObjectDisposedException returns false after setting
        /// InstallationState.Status and posting an error.
        /// </summary>
        public bool WaitForTask (Task task, string taskName)
        {
            if (task == null)
                throw new ArgumentNullException ("task");

            if (string.IsNullOrEmpty (taskName))
                taskName = "Unnamed";

            // A task that has already finished is judged from its state alone, with no status
            // change or error posting.
            if (task.IsCompleted) {
                Log.Debug ("{0} task already completed.", taskName);
                return !(task.IsFaulted || task.IsCanceled);
            }

            Log.Debug ("{0} task executing ({1}). Waiting for it to finish.", taskName, task.Status);
            var state = InstallationState.Instance;
            bool wasCanceled = false;
            // Wait throws OperationCanceledException when the shared token is cancelled during the
            // wait, and AggregateException when the task itself faults or is cancelled.
            try {
                // Blocking & waiting function due to synchronous nature of TaskManager.Instance.WaitForTask task
                task.Wait (state.CancellationToken);
            } catch (OperationCanceledException) {
                wasCanceled = true;
            } catch (ObjectDisposedException ex) {
                Log.Exception ("{0} task was disposed", ex, taskName);
                ErrorService.Instance.Post (
                    string.Format (GettextHelper.GetString ("{0} task was disposed"), taskName),
                    ErrorLocation.TasksManager, ex);
                state.Status = InstallationStatus.Failed;
                Utilities.LogStatus (state.Status, ex: ex);
                return false;
            } catch (AggregateException aex) {
                state.Status = InstallationStatus.Failed;
                Utilities.LogStatus (state.Status, ex: aex);
                Log.Exception ("{0} task interrupted by exception", aex, taskName);
                if (aex.InnerExceptions != null && aex.InnerExceptions.Count > 0) {
                    var eservice = ErrorService.Instance;

                    foreach (var ex in aex.InnerExceptions) {
                        if (ex is OperationCanceledException) {
                            wasCanceled = true;
                            continue;
                        }
                        eservice.Post (
                            string.Format (GettextHelper.GetString ("{0} task interrupted by exception"), taskName),
                            ErrorLocation.TasksManager, ex);
                    }
                }
                return false;
            }

            // Reached after a cancelled wait: the status becomes AbortedByUser and a cancellation
            // notice is posted.
            if (wasCanceled || task.IsCanceled) {
                Log.Info ("{0} was cancelled.", taskName);
                state.Status = InstallationStatus.AbortedByUser;
                ErrorService.Instance.Post (string.Format (GettextHelper.GetString ("{0} was cancelled."), taskName),
                    ErrorLocation.TasksManager);
                Utilities.LogStatus (state.Status);

                return false;
            }

            if (task.IsFaulted) {
                if (task.Exception == null) {
                    Log.Error ("{0} task faulted", taskName);
                } else {
                    Log.Exception ("{0} task faulted", task.Exception, taskName);
                }
                state.Status = InstallationStatus.Failed;
                Utilities.LogStatus (InstallationStatus.Failed);
                ErrorService.Instance.Post (
                    string.Format (GettextHelper.GetString ("{0} task faulted"), taskName),
                    ErrorLocation.Other,
                    task.Exception);
                return false;
            }

            Log.Info ("{0} task completed successfully", taskName);
            return true;
        }

        public void Stop ()
        {
            var state = InstallationState.Instance;
            // Passing false lets every registered cancellation callback run even if one throws;
            // their exceptions are gathered into one AggregateException afterwards.
            state.CancellationTokenSource.Cancel (false);
        }

        /// <summary>
        /// Returns true when the disk check is switched off, when no drive is reported short of
        /// space, or when the check itself throws. Only a non-null result from
        /// GetDrivesWithoutEnoughSpace gives false.
        /// </summary>
        public bool IsThereEnoughSpace ()
        {
            var state = InstallationState.Instance;
            if (state.IgnoreDiskSpace)
                return true;

            try {
                return Utilities.GetDrivesWithoutEnoughSpace () == null;
            } catch (Exception ex) {
                Log.Warning ("We couldn't calculate available space on your machine. We will continue installation regardless.");
                Log.Exception ("Exception was thrown", ex);
            }

            return true;
        }

        /// <summary>
        /// Returns false only when space is short. Otherwise it starts DownloadService.Run in the
        /// background and returns true at once, so true means the downloads began, not that they
        /// succeeded.
        /// </summary>
        public bool StartDownloads ()
        {
            var state = InstallationState.Instance;
            if (!IsThereEnoughSpace ())
                return false;

            Task.Factory.StartNew (() => {
                using (ThreadWrapper.Get ())
                {
                    DownloadService.Run();
                }
            }, state.CancellationToken, TaskCreationOptions.AttachedToParent | TaskCreationOptions.PreferFairness,
                TaskScheduler.Current).ContinueWith (t => {
                using (ThreadWrapper.Get ())
                {
                    // Download failures surface only through this continuation, which logs them
                    // and posts an error; a cancelled download is not reported here.
                    if (t.IsFaulted) {
                        Utilities.LogStatus (InstallationStatus.Failed);
                        const string msg = "Download task failed.";
                        if (t.Exception == null) {
                            Log.Error (msg);
                        } else {
                            Log.Exception (msg, t.Exception);
                        }

                        ErrorService.Instance.Post (
                            GettextHelper.GetString ("Download task failed."),
                            ErrorLocation.TasksManager,
                            t.Exception);
                    }
                }
            }, state.CancellationToken);

            return true;
        }

        public void DetectComponents ()
        {
            var state = InstallationState.Instance;
            // DetectionComplete stays false if any item throws, because the loop rethrows before
            // reaching the line that sets it true.
            state.DetectionComplete = false;

            foreach (var kvp in state.SoftwareItems)
            {
                var si = kvp.Value;
                if (si == null) {
                    continue;
                }

                // In offline build mode, items are only announced; no detection or size
                // calculation runs for them.
                if (state.OfflineBuildMode)
                {
                    OnInitialTaskProgress(string.Format(GettextHelper.GetString("Found {0}"), si.Name));
                    continue;
                }

                OnInitialTaskProgress(string.Format(GettextHelper.GetString("Checking if {0} is installed…"), si.Name));
                try
                {
                    ComponentDetector(si);
                    // ComponentDetector stores non-cancellation errors in si.Exception instead of
                    // throwing them, so the error is rethrown here to stop the whole detection at
                    // the first failing item.
                    if (si.Exception != null)
                    {
                        throw si.Exception;
                    }

                    // The download size is computed only for items that detection marked as
                    // needing install.
                    if (si.NeedsInstall)
                    {
                        si.CalculateDownloadSize();
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception("Detection failed for task {0}.", ex, si.Name);
                    throw;
                }
            }


            state.DetectionComplete = true;
            Log.Info ("Detection complete");
        }

        /// <summary>
        /// Runs detection for one item. It checks for cancellation, lets the item compute whether
        /// it needs an update and schedule user interactions, then sets DetectionResult to Present,
        /// Notice or Missing and logs the versions. Cancellation is rethrown; any other exception
        /// is stored on si.Exception with the result Failed, for DetectComponents to rethrow.
        /// </summary>
        private void ComponentDetector(Xamarin.Web.Installer.Installer.ISoftwareItem si)
        {
            if (si == null)
            {
                throw new InvalidOperationException("State passed to componenent detector is of invalid type or null.");
            }

            var state = InstallationState.Instance;

            if (state.CancellationToken.IsCancellationRequested)
            {
                Log.Info("Component '{0}' detection canceled before it started", si.Name);
                state.CancellationToken.ThrowIfCancellationRequested();
            }

            try
            {
                Log.Debug("Detecting software item '{0}'", si.Name);
                // Clearing the previous exception stops DetectComponents from rethrowing an old
                // failure after this run succeeds.
                si.Exception = null;

                si.DetectionResult = Xamarin.Web.Installer.Installer.SoftwareItemDetectionResult.InProgress;

                si.NeedsUpdate();
                si.ScheduleUserInteractions ();

                // isInstalled is taken from NeedsInstall only after NeedsUpdate and
                // ScheduleUserInteractions have run.
                bool isInstalled = !si.NeedsInstall;

                string installedVersionShort = si.InstalledVersion != null ? si.InstalledVersion.ToString () : "0.0.0.0";
                string installedVersionFull = si.InstalledVersionFull;
                string requiredVersionShort = si.VersionShort;
                string requiredVersionFull = si.VersionFull;

                Utilities.LogStatus (InstallationStatus.Successful);

                if (isInstalled)
                {
                    si.DetectionResult = Xamarin.Web.Installer.Installer.SoftwareItemDetectionResult.Present;
                    LogComponent(si.Name, installedVersionShort, installedVersionFull, requiredVersionShort, requiredVersionFull, true);                    

                    Log.Info("Software item '{0}': up to date", si.Name);
                }
                else
                {
                    Log.Info("Software item '{0}': not up to date", si.Name);
                    // Items that are not up to date become Notice when they carry additional info,
                    // and Missing otherwise.
                    if (si.HasAdditionalInfo)
                    {
                        si.DetectionResult = Xamarin.Web.Installer.Installer.SoftwareItemDetectionResult.Notice;
                    }
                    else
                    {
                        si.DetectionResult = Xamarin.Web.Installer.Installer.SoftwareItemDetectionResult.Missing;
                    }

                    LogComponent(si.Name, installedVersionShort, installedVersionFull, requiredVersionShort, requiredVersionFull, false);

                    // A licence that is null, empty or only whitespace is skipped. Otherwise the
                    // item is queued for consent, with LicenseShown copied from LicenseAccepted.
                    string license = (si.License ?? string.Empty).Trim();
                    if (!string.IsNullOrEmpty(license))
                    {
                        si.LicenseShown = si.LicenseAccepted;
                        state.AddLicenseItem(si);
                    }
                }
                // A cancellation requested during detection still surfaces here, after the result
                // and logs are set, and is handled by the catch below.
                state.CancellationToken.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException e)
            {
                Utilities.LogStatus(InstallationStatus.Failed);
                si.DetectionResult = Xamarin.Web.Installer.Installer.SoftwareItemDetectionResult.Failed;
                si.Exception = e;
                Log.Info("Component '{0}' detection cancelled", si.Name);
                throw;
            }
            catch (Exception ex)
            {
                Utilities.LogStatus(InstallationStatus.Failed);
                si.DetectionResult = Xamarin.Web.Installer.Installer.SoftwareItemDetectionResult.Failed;
                si.Exception = ex;
                Log.Exception("Failed to detect component '{0}'", ex, si.Name);
            }
        }

        /// <summary>
        /// Logs one component, attaching its name, full installed version and installed flag as
        /// context. For a missing item, it parses both short versions, using nullVersion when
        /// parsing fails, and picks one of three messages.
        /// </summary>
        void LogComponent (string name, string installedVersionShort, string installedVersionFull, string requiredVersionShort, string requiredVersionFull, bool isInstalled)
        {
            var logData = new LoggerErrorContext ();
            logData.Add (new ComponentLoggerData (name, installedVersionFull, isInstalled));

            if (isInstalled) {
                Log.Info ("Component '{0}' v. {1} present", logData, name, installedVersionFull);
                return;
            }

            Version installedVersion;
            if (!Version.TryParse (installedVersionShort, out installedVersion)) {
                installedVersion = nullVersion;
            } else {
                // Version equality compares all four components, and unset components are -1, so
                // both sides go through the same CloneFillWithZeros step before they are compared.
                installedVersion = Extensions.CloneFillWithZeros (installedVersion);
            }

            Version requiredVersion;
            if (!Version.TryParse (requiredVersionShort, out requiredVersion)) {
                requiredVersion = nullVersion;
            } else {
                requiredVersion = Extensions.CloneFillWithZeros (requiredVersion);
            }

            if (installedVersion != nullVersion) {
                if (installedVersion != requiredVersion) {
                    Log.Info ("Component '{0}' v. {1} present but requires update to v. {2}", logData, name, installedVersionFull, requiredVersionFull);
                } else {
                    Log.Info ("Component '{0}' v. {1} present, needs partial update", logData, name, installedVersionFull);
                }
            } else {
                Log.Info ("Component '{0}' v. {1} absent", logData, name, requiredVersionFull);
            }
        }
    }
}
