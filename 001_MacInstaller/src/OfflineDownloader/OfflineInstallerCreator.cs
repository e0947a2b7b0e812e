/*
 * Turns the installer into an offline-installer builder driven by a builder window. Run parses
 * options and wires up the window's events, then waits in the background for manifest detection.
 * DetectionComplete then sizes every download URL into builderComponents and hands them to the
 * window. The window's Start event runs DoRun, which downloads each component into a work
 * directory under /tmp/xamarin. DoRun then lays out the manifests with local URLs, copies the
 * running app bundle with an offline-mode config, and packs everything with hdiutil into a
 * compressed DMG. Download progress is summed across files in totalSoFar against totalSize.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using System.Threading.Tasks;
using AppKit;
using Foundation;
using MonoDevelop.Core.Web;
using Mono.Options;
using Xamarin.Web.Installer;
using Xamarin.Installer.Common;

namespace OfflineDownloader
{
    class OfflineInstallerCreator
    {
        /// <summary>
        /// Matched by IsOfflineBuildMode as a case-insensitive prefix after an optional "--", "-"
        /// or "/".
        /// </summary>
        public const string OFFLINE_BUILD_MODE_ARG_NAME = "offline-build";

        const string OFFLINE_INSTALLER_BASE_NAME        = "Xamarin Offline Installer";
        const string DEFAULT_OUTPUT_FILE_NAME           = OFFLINE_INSTALLER_BASE_NAME + ".dmg";
        const string OFFLINE_CONFIG_NAME                = "QuadeLin.exe.config";
        const string HDIUTIL                            = "/usr/bin/hdiutil";
        const string SETFILE                            = "/usr/bin/SetFile";
        const string INSTALLER_SUBDIR                   = ".";
        const string LAME_PADDING                       = "            ";
        static readonly int LAME_PADDING_LEN            = LAME_PADDING.Length;
        /// <summary>
        /// Passed as the cache argument of every Utilities.DownloadUrl call made by Download.
        /// </summary>
        const bool NO_CACHE                             = true;
        const string AppConfigResourceName              = "OfflineApp.config";
        const string AppSettingsOfflineModeKey          = "OfflineMode";

        static readonly HashSet<string> extensionsToRemove = new HashSet<string> (StringComparer.OrdinalIgnoreCase) { ".pdb", ".xml", ".mdb" };
        /// <summary>
        /// Static and created by DoRun; Download restarts it per file and DoDownload restarts it
        /// after each timed progress tick.
        /// </summary>
        static Stopwatch watch;

        IOfflineBuilderWindow builderWindow;
        List<OfflineBuilderComponent> builderComponents;
        /// <summary>
        /// Sum of the sizes of every download URL, set by DetectionComplete; it is the denominator
        /// for overall progress and remaining time.
        /// </summary>
        ulong totalSize;
        /// <summary>
        /// Bytes read so far across all downloads; DoDownload adds to it, and nothing in this class
        /// resets it.
        /// </summary>
        ulong totalSoFar;
        string workDir;

        public OfflineInstallerCreator ()
        {
        }

        /// <summary>
        /// Returns true when any argument names the offline build mode; a null or empty array gives
        /// false.
        /// </summary>
        public static bool IsOfflineBuildMode (string[] args)
        {
            if (args == null || args.Length == 0)
                return false;

            string trimmed;
            foreach (string s in args) {
                trimmed = s.SafeTrim ();
                int startIdx = 0;

                // Skips the switch prefix, checking "--" first because "-" would also match it.
                if (trimmed.StartsWith ("--", StringComparison.Ordinal))
                    startIdx = 2;
                else if (trimmed.StartsWith ("-", StringComparison.Ordinal) || trimmed.StartsWith ("/", StringComparison.Ordinal))
                    startIdx = 1;
                else
                    startIdx = 0;

                // Compares only as many characters as the mode name has, so "--offline-build" and
                // "/OFFLINE-BUILD" both match, and so does any argument that merely begins with
                // the name after its prefix.
                if (String.Compare (trimmed, startIdx, OFFLINE_BUILD_MODE_ARG_NAME, 0, OFFLINE_BUILD_MODE_ARG_NAME.Length, StringComparison.OrdinalIgnoreCase) == 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Sets up the UI and background tasks and returns 0 at once; the build itself runs later
        /// on the window's Start event, and a returned 0 does not mean success.
        /// </summary>
        public int Run (string[] args)
        {
            workDir = Path.Combine (Path.DirectorySeparatorChar.ToString (), "tmp", "xamarin");
            string outputPath = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.DesktopDirectory), DEFAULT_OUTPUT_FILE_NAME);
            string targetDir = Path.GetFullPath (Path.Combine (workDir, "offline-installer"));
            bool showHelp = false;

            // Only the last --output value is kept, and it is trimmed; --manifest and
            // --force-from-resources set static Utilities switches that the manifest download
            // reads.
            OptionSet optSet = new OptionSet {
                { "output|o=", string.Format ("Output file ({0})", outputPath), v => {
                        outputPath = v.SafeTrim ();
                    }
                },
                { "help|h|?", "Show help", v => showHelp = true },
                { "manifest=", "Specify manifest URL to use", v => Utilities.ForcedManifestUrl = v },
                { "force-from-resources", "Force using manifest from resources", v => Utilities.ForceManifestFromResources = true },
            };

            // Unknown or malformed options are ignored rather than aborting the run.
            try {
                optSet.Parse (args);
            } catch (OptionException) {
            }

            if (showHelp) {
                optSet.WriteOptionDescriptions (Console.Out);
                return 0;
            }

            if (String.IsNullOrEmpty (outputPath))
                throw new InvalidOperationException ("Output directory must be specified (--output)");

            Utilities.Init ();
            WebService.Initialize ();

            InstallationState state = InstallationState.Instance;
            state.OfflineBuildMode = true;

            // The window comes from the app delegate, so that object must already exist; its
            // output path may be changed by the user before Start, and BuildOfflineInstaller reads
            // it from there.
            builderWindow = MacInstaller.AppDelegate.Instance.OfflineModeController;
            builderWindow.OutputPath = outputPath;
            builderWindow.DefaultOutputPath = outputPath;

            // Cancelling signals the shared cancellation source, when it can be cancelled, and
            // then terminates the app, which runs ShutDown through OnTerminationAction.
            builderWindow.Cancel += (sender, e) => {
                if (InstallationState.Instance.CancellationToken.CanBeCanceled)
                    InstallationState.Instance.CancellationTokenSource.Cancel ();
                ExitApplication ();
            };

            Log.Debug ("Work directory: {0}", targetDir);
            Log.Debug ("Output file: {0}", outputPath);

            // Clears any earlier work tree so File.Copy calls without overwrite in DoRun do not
            // collide with old files.
            if (Directory.Exists (targetDir)) {
                Log.Info ("Cleaning work directory {0}", targetDir);
                Utilities.DeleteDirectoryRecursively (targetDir, false);
            }

            TasksManager tasksManager = TasksManager.Instance;
            tasksManager.Start ();

            Utilities.CreateAndRegisterLoggers ();

            // DoRun iterates builderComponents, which DetectionComplete fills, so Start must come
            // after detection has finished. The window flashes after the run whether it succeeds
            // or faults, and a fault is also logged and shown.
            builderWindow.Start += (sender, e) => {
                Task.Factory.StartNew (() => {
                    try {
                        DoRun (targetDir, tasksManager);
                    } finally {
                        builderWindow.FlashWindow ();
                    }
                }, state.CancellationToken, TaskCreationOptions.PreferFairness, TaskScheduler.Current)
                    .ContinueWith (t => {
                        if (t.IsFaulted)
                            LogTaskFailure (t, "Build run failed", "See log file for details.");
                        builderWindow.FlashWindow ();
                    }, state.CancellationToken, TaskContinuationOptions.PreferFairness, TaskScheduler.Current);
            };

            // Detection chain: wait for the manifest task, then build the component list; a failed
            // wait is reported and the middle step returns without calling DetectionComplete.
            Task.Factory.StartNew (() => {
                Step ("Waiting for detection...");
                // We trick the tasks manager to wait for initial task only but stop before the actual detection starts
                WaitForDetection (state, tasksManager);
            }, state.CancellationToken, TaskCreationOptions.PreferFairness, TaskScheduler.Current)
                .ContinueWith (t => {
                    if (t.IsFaulted) {
                        LogTaskFailure (t, "Detection failed", "See log file for details.");
                        return;
                    }

                    DetectionComplete (state);
                }, state.CancellationToken, TaskContinuationOptions.PreferFairness, TaskScheduler.Current)
                .ContinueWith (t => {
                    if (t.IsFaulted)
                        LogTaskFailure (t, "Detection failed", "See log file for details.");
                }, state.CancellationToken, TaskContinuationOptions.PreferFairness, TaskScheduler.Current);

            // ShutDown stops the task manager, log writers and analytics when the app terminates.
            MacInstaller.AppDelegate.Instance.OnTerminationAction = ShutDown;

            return 0;
        }

        /// <summary>
        /// Logs the task's exception when there is one, then moves the window to its final mode,
        /// shows the error and opens the installation log.
        /// </summary>
        void LogTaskFailure (Task t, string title, string message, params object[] args)
        {
            if (t.Exception != null)
                Log.Exception (message, t.Exception, args);
            else
                Log.Error (message, args);
            builderWindow.SetUIMode (OfflineBuilderUIMode.Final);
            builderWindow.FlashWindow ();
            builderWindow.ShowError (title, message, args);
            Utilities.OpenInstallationLog ();
        }

        void ExitApplication ()
        {
            NSRunningApplication.CurrentApplication.Terminate ();
        }

        void ShutDown ()
        {
            TasksManager.Instance.Stop ();
            Log.QuitWriters ();
            Analytics.Stop();
        }

        /// <summary>
        /// Downloads one URL through DoDownload as the stream copier and records the local path for
        /// DoRun to copy later.
        /// </summary>
        void Download (string name, string url, List<string> downloaded, string targetFileName = null)
        {
            Log.Debug ("Downloading {0}", name);
            watch.Restart ();
            string downloadedFilePath = Utilities.DownloadUrl (url, DoDownload, noCache: NO_CACHE, targetFileName: targetFileName);
            downloaded.Add (downloadedFilePath);
        }

        /// <summary>
        /// Runs on a background task. It downloads the remaining components, copies the files and
        /// manifests into offlineStore, copies the app bundle and builds the DMG, updating the
        /// window's mode as it goes.
        /// </summary>
        void DoRun (string targetDir, TasksManager tasksManager)
        {
            watch = new Stopwatch ();
            var downloadedPaths = new List<string> ();
            builderWindow.SetUIMode (OfflineBuilderUIMode.Download);

            string offlineStore = Path.Combine (targetDir, Constants.DefaultOfflineStorePath);
            Directory.CreateDirectory (offlineStore);

            // When from CLI that could be a filename - in such case we must use the default name
            if (!String.IsNullOrEmpty (Utilities.ForcedManifestUrl)) {
                // A forced manifest is downloaded under its own file name; copying it over
                // InstallationManifest.xml lets the fixed-name steps below find it. A failure to
                // delete the copy is ignored.
                string manifestOverrideFileName = Path.GetFileName (Utilities.ForcedManifestUrl);
                if (String.Compare (manifestOverrideFileName, "InstallationManifest.xml", StringComparison.OrdinalIgnoreCase) != 0) {
                    string downloadedManifestFilePath = Path.Combine (Utilities.DownloadsDirectory, manifestOverrideFileName);
                    if (File.Exists (downloadedManifestFilePath)) {
                        File.Copy (downloadedManifestFilePath, Path.Combine (Utilities.DownloadsDirectory, "InstallationManifest.xml"), true);
                        try {
                            File.Delete (downloadedManifestFilePath);
                        } catch {
                        }
                    }
                }
            }

            // Components already marked Done or without a URL are skipped. A download exception
            // escapes DoRun, and Start's continuation reports it.
            foreach (OfflineBuilderComponent component in builderComponents) {
                if (component == null || component.Done || String.IsNullOrEmpty (component.Url))
                    continue;

                builderWindow.DownloadStarting (component);
                Download (component.Name, component.Url, downloadedPaths, targetFileName: component.TargetFileName);
                component.Done = true;

                builderWindow.DownloadDone (component);
            }

            // Copy Google repository manifest
            string manifestFilePath = Path.Combine (Utilities.DownloadsDirectory, "InstallationManifest.xml");
            // Reads the repository file name from the first RepositoryUrl in the manifest and
            // copies that downloaded file beside the others.
            string repositoryFileName = GetGoogleRepositoryFileName (manifestFilePath);
            Step ("Copying Google repository manifest ({0})", repositoryFileName);
            File.Copy (Path.Combine (Utilities.DownloadsDirectory, repositoryFileName), Path.Combine (offlineStore, repositoryFileName));

            Step ("Copying downloaded files to installer directory");
            string targetFilePath, fileName;
            foreach (string filePath in downloadedPaths) {
                fileName = Path.GetFileName (filePath);

                targetFilePath = Path.Combine (offlineStore, fileName);
                File.Copy (filePath, targetFilePath);
            }

            // The main manifest goes to the same relative path it is downloaded from, with '/'
            // turned into the local separator, and is then rewritten in place.
            targetFilePath = Path.Combine (offlineStore, Utilities.ManifestDownloadRelativeURL.Replace ('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory (Path.GetDirectoryName (targetFilePath));
            Step ("Creating manifests in {0}", targetFilePath);

            File.Copy (manifestFilePath, targetFilePath);
            RewriteManifestUrls (targetFilePath);

            // Sizes go beside the manifest; when no downloaded copy exists, the embedded sizes are
            // written instead, and nothing is written if those are empty.
            manifestFilePath = Path.Combine (Utilities.DownloadsDirectory, "InstallationSizes.xml");
            targetFilePath = Path.Combine (Path.GetDirectoryName (targetFilePath), "InstallationSizes.xml");
            if (File.Exists (manifestFilePath))
                File.Copy (manifestFilePath, targetFilePath);
            else {
                string installationSizes = Utilities.GetEmbeddedInstallationSizes (true, false).SafeTrim ();
                if (!String.IsNullOrEmpty (installationSizes))
                    File.WriteAllText (targetFilePath, installationSizes);
            }

            manifestFilePath = Path.Combine (Utilities.DownloadsDirectory, "addons_list-2.xml");
            targetFilePath = Path.Combine (offlineStore, "addons_list-2.xml");
            if (File.Exists (manifestFilePath))
                File.Copy (manifestFilePath, targetFilePath);
            downloadedPaths.Clear ();
            // Reuses downloadedPaths to collect the extra files each downloadable item fetched
            // without installing.
            foreach (var kvp in InstallationState.Instance.SoftwareItems) {
                Installer.ISoftwareItem item = kvp.Value;
                if (!item.SupportsDownloads || item.NoInstallDownloadedPaths == null || item.NoInstallDownloadedPaths.Count == 0)
                    continue;

                downloadedPaths.AddRange (item.NoInstallDownloadedPaths);
            }

            // Adding one drops the separator after the downloads directory, so paths keep their
            // subfolders. For example, with downloads at /a/dl (5 characters), /a/dl/sub/x.xml
            // becomes sub/x.xml. This assumes every path lies under that directory.
            int baseLen = Utilities.DownloadsDirectory.Length + 1;
            foreach (string filePath in downloadedPaths.Where (p => !String.IsNullOrEmpty (p) && p.EndsWith (".xml", StringComparison.OrdinalIgnoreCase))) {
                fileName = Path.GetFileName (filePath);
                if (String.Compare (fileName, "InstallationManifest.xml", StringComparison.OrdinalIgnoreCase) == 0 ||
                    String.Compare (fileName, "InstallationSizes.xml", StringComparison.OrdinalIgnoreCase) == 0 ||
                    String.Compare (fileName, "addons_list-2.xml", StringComparison.OrdinalIgnoreCase) == 0 ||
                    String.Compare (fileName, repositoryFileName, StringComparison.OrdinalIgnoreCase) == 0)
                    continue;

                // Only .xml files that are not among the four manifests copied above reach this
                // point.
                fileName = filePath.Substring (baseLen);
                targetFilePath = Path.Combine (offlineStore, fileName);
                string dir = Path.GetDirectoryName (targetFilePath);
                if (!Directory.Exists (dir))
                    Directory.CreateDirectory (dir);
                Log.Debug ("Copying manifest file from {0} to {1}", filePath, targetFilePath);
                File.Copy (filePath, targetFilePath);
            }

            builderWindow.SetUIMode (OfflineBuilderUIMode.Common);

            Step ("Copying installer assets");

            // INSTALLER_SUBDIR is ".", so the bundle copy sits directly in targetDir. Both
            // resolved paths are excluded from the copy because the bundle would otherwise copy
            // the work tree it is being copied into.
            string embeddedContentPath = Path.Combine (targetDir, INSTALLER_SUBDIR);
            CopyInstaller (embeddedContentPath, offlineStore, new HashSet<string> () {
                Path.GetFullPath (embeddedContentPath),
                Path.GetFullPath (targetDir)
            });
            if (BuildOfflineInstaller (targetDir))
                builderWindow.SetProgressMessage ("Offline installer created successfully.");
            else {
                builderWindow.SetProgressMessage ("Build failed. See the log file for details.");
                Utilities.OpenInstallationLog ();
            }
            builderWindow.SetUIMode (OfflineBuilderUIMode.Final);
        }

        void RewriteOfflineConfig (string offlineStore)
        {
            var offlineConfig = Path.Combine (offlineStore, "..", INSTALLER_SUBDIR, OFFLINE_CONFIG_NAME);
            Step ("Creating offline installer configuration file in {0}", offlineConfig);

            SaveOfflineAppConfig (AppConfigResourceName, offlineConfig);
        }

        /// <summary>
        /// Copies the running app bundle into destinationPath, writes the offline config and moves
        /// it into the copied bundle's Contents/MonoBundle folder.
        /// </summary>
        void CopyInstaller (string destinationPath, string offlineStore, HashSet<string> ignoreDirectories)
        {
            Utilities.MoveDirectory (NSBundle.MainBundle.BundlePath, destinationPath, false, true, true, ignoreDirectories);

            // The move below needs this path to be the file RewriteOfflineConfig writes, which it
            // reaches through offlineStore's parent directory.
            var baseConfig = Path.Combine (destinationPath, OFFLINE_CONFIG_NAME);
            var monoBundleConfig = Path.Combine (destinationPath, Path.GetFileName (NSBundle.MainBundle.BundlePath), "Contents", "MonoBundle", OFFLINE_CONFIG_NAME);

            RewriteOfflineConfig (offlineStore);

            // Move the offline config file to the mono bundle
            Log.Debug ("Moving installer config from {0} to {1}", baseConfig, monoBundleConfig);
            // File.Move fails if the destination exists, so any existing config in the bundle copy
            // is deleted first.
            if (File.Exists (monoBundleConfig))
                File.Delete (monoBundleConfig);
            // A program run from a plain folder (as under the tests' host) has no Contents/MonoBundle.
            Directory.CreateDirectory (Path.GetDirectoryName (monoBundleConfig));

            File.Move (baseConfig, monoBundleConfig);
        }

        /// <summary>
        /// Runs a command and logs its output. A nonzero exit code shows an error dialog and
        /// returns false; a zero exit returns true.
        /// </summary>
        bool RunCommandWithCheck (string command, params string[] args)
        {
            Log.Debug ("Running: {0} {1}", command, String.Join (" ", args));
            int exitCode;
            string output = CommonUtilities.RunCommand (command, out exitCode, args);
            Log.Debug ("BEGIN Output");
            Log.Debug (output);
            Log.Debug ("END Output");

            if (exitCode != 0) {
                Log.Debug ("Command exited with error code {0}", exitCode);
                builderWindow.ShowError ("Command error", "{0} exited with error code {1}. See installer log for details (Cmd-O)", command, exitCode);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the final DMG from sourcePath through a sparse image. It returns false on the
        /// first failing step or on an exception, and always deletes the sparse image and the whole
        /// source directory.
        /// </summary>
        bool BuildOfflineInstaller (string sourcePath)
        {
            string outputDmg = builderWindow.OutputPath;
            // For an output of Offline.dmg, the master name is Offline.master.dmg, the sparse file
            // is Offline.master.dmg.sparseimage and the mount point is Offline.master.dmg.mounted,
            // all in the output's folder.
            string masterImage = Path.Combine (Path.GetDirectoryName (outputDmg), Path.GetFileNameWithoutExtension (outputDmg) + ".master.dmg");
            string sparseImage = masterImage + ".sparseimage";
            string mountPoint = masterImage + ".mounted";

            try {
                if (Utilities.FileExists (outputDmg, true))
                    File.Delete (outputDmg);

                Step ("Creating sparse DMG image");

                // The UDSP format makes hdiutil write a sparse image, adding the .sparseimage
                // extension to the given name, which is why sparseImage carries that suffix.
                if (!RunCommandWithCheck (HDIUTIL, "create", masterImage, "-srcfolder", sourcePath, "-volname", OFFLINE_INSTALLER_BASE_NAME, "-fs", "HFS+", "-mode", "755", "-format", "UDSP", "-ov"))
                    return false;

                Step ("Attaching to sparse DMG image");

                if (!RunCommandWithCheck (HDIUTIL, "attach", sparseImage, "-readwrite", "-noautoopen", "-nobrowse", "-mountpoint", mountPoint))
                    return false;

                string mountedStorePath = Path.Combine (mountPoint, Constants.DefaultOfflineStorePath);
                // Sets the invisible flag on the offline store and the custom-icon flag on the
                // volume root; these two results are not checked, so a failure here does not stop
                // the build.
                RunCommandWithCheck (SETFILE, "-a", "V", mountedStorePath);
                RunCommandWithCheck (SETFILE, "-a", "C", mountPoint);

                Step ("Detaching from sparse DMG");
                if (!RunCommandWithCheck (HDIUTIL, "detach", mountPoint))
                    return false;

                Step ("Compacting disk image");
                // Compacting releases unused space in the sparse image before conversion.
                if (!RunCommandWithCheck (HDIUTIL, "compact", sparseImage, "-batteryallowed"))
                    return false;

                Step ("Creating distributable image");
                // UDBZ produces a bzip2-compressed, read-only image at the output path.
                if (!RunCommandWithCheck (HDIUTIL, "convert", "-format", "UDBZ", "-o", outputDmg, sparseImage))
                    return false;

                // The file viewer is opened on the main thread because AppKit calls must run there
                // and this method runs on a background task.
                AppKit.NSApplication.SharedApplication.BeginInvokeOnMainThread (() => {
                    NSWorkspace.SharedWorkspace.ActivateFileViewer (new [] { NSUrl.FromFilename (Path.GetDirectoryName (outputDmg)) });
                });
            } catch (Exception ex) {
                Log.Exception ("Offline build failed with exception", ex);
                return false;
            } finally {
                // A failure to delete the sparse image is only logged, so cleanup continues to the
                // source directory.
                if (File.Exists (sparseImage)) {
                    try {
                        File.Delete (sparseImage);
                    } catch (Exception ex) {
                        Log.Debug ("Failed to remove sparse DMG image {0}. Please remove manually.", ex, sparseImage);
                    }
                }
                Utilities.DeleteDirectoryRecursively (sourcePath, false);
            }

            return true;
        }

        void AppendToStream (Stream target, Stream source)
        {
            if (target.CanSeek)
                target.Seek (0, SeekOrigin.End);

            if (source.CanSeek)
                source.Seek (0, SeekOrigin.Begin);

            var buffer = new byte [65535];
            int n;

            while ((n = source.Read (buffer, 0, buffer.Length)) > 0) {
                target.Write (buffer, 0, n);
            }
        }

        void Step (string format, params object[] args)
        {
            Log.Debug (format, args);
            builderWindow.SetProgressMessage (format, args);
        }

        /// <summary>
        /// Loads the embedded config resource, makes sure /configuration/appSettings has an add
        /// element with key OfflineMode and value "true", and saves it to outputFile. A resource
        /// without a configuration root throws.
        /// </summary>
        static void SaveOfflineAppConfig (string resourceName, string outputFile)
        {
            string dir = Path.GetDirectoryName (outputFile);
            if (!Directory.Exists (dir))
                Directory.CreateDirectory (dir);

            var doc = new XmlDocument ();
            doc.Load (typeof (OfflineInstallerCreator).Assembly.GetManifestResourceStream (resourceName));

            XmlNode configurationNode = doc.SelectSingleNode ("/configuration");
            if (configurationNode == null)
                throw new InvalidOperationException (String.Format ("Cannot find configuration node in the {0} resource file", resourceName));

            XmlNode appSettings = configurationNode.SelectSingleNode ("./appSettings");
            if (appSettings == null) {
                appSettings = doc.CreateElement ("appSettings");
                configurationNode.AppendChild (appSettings);
            }

            // An existing OfflineMode entry is reused, so the saved file never holds a duplicate
            // of that key.
            XmlNode offlineModeKeyNode = appSettings.SelectSingleNode (String.Format ("./add[@key='{0}']", AppSettingsOfflineModeKey));
            XmlAttribute attr;

            if (offlineModeKeyNode == null) {
                offlineModeKeyNode = doc.CreateElement ("add");
                appSettings.AppendChild (offlineModeKeyNode);

                attr = doc.CreateAttribute ("key");
                attr.Value = AppSettingsOfflineModeKey;
                offlineModeKeyNode.Attributes.Append (attr);
            }

            // Overwrites any existing value, so the copy always starts in offline mode.
            if (offlineModeKeyNode.Attributes ["value"] == null) {
                attr = doc.CreateAttribute ("value");
                attr.Value = "true";
                offlineModeKeyNode.Attributes.Append (attr);
            } else {
                offlineModeKeyNode.Attributes ["value"].Value = "true";
            }

            using (var w = XmlWriter.Create (outputFile, GetNiceXmlWriterSettings ()))
                doc.Save (w);
        }

        /// <summary>
        /// Returns the last path segment of the first RepositoryUrl; a URL ending in /repo/r.xml
        /// gives r.xml. An empty URL throws.
        /// </summary>
        static string GetGoogleRepositoryFileName (string manifestPath)
        {
            var doc = new XmlDocument ();
            doc.XmlResolver = null;
            doc.Load (manifestPath);

            XmlNode node = doc.SelectSingleNode ("//RepositoryUrl");
            string url = node.InnerText.Trim ();

            if (String.IsNullOrEmpty (url))
                throw new InvalidOperationException ("No Google repository URL found in the manifest");

            return Path.GetFileName (new Uri (url).LocalPath);
        }

        static void RewriteManifestUrls (string manifestFilePath)
        {
            XmlDocument doc = new XmlDocument ();
            doc.XmlResolver = null;
            doc.Load (manifestFilePath);

            XmlNodeList nodes = doc.SelectNodes ("//Url | //RepositoryUrl");
            foreach (XmlNode node in nodes) {
                var uri = new Uri (node.InnerText.Trim ());
                node.InnerText = "file://ROOT/" + Path.GetFileName (uri.LocalPath);
            }

            using (var w = XmlWriter.Create (manifestFilePath, GetNiceXmlWriterSettings ()))
                doc.Save (w);
        }

        /// <summary>
        /// Tab-indented UTF-8 output; CloseOutput makes disposing the writer close the file it
        /// opened.
        /// </summary>
        static XmlWriterSettings GetNiceXmlWriterSettings ()
        {
            return new XmlWriterSettings {
                Encoding = System.Text.Encoding.UTF8,
                Indent = true,
                IndentChars = "\t",
                CloseOutput = true
            };
        }

        /// <summary>
        /// Copies the response to the output and reports progress. When either stream is null it
        /// reports the whole file once as complete and returns.
        /// </summary>
        void DoDownload (long totalBytes, Stream responseStream, Stream outputStream, object state)
        {
            if (totalBytes < 0)
                totalBytes = 0;

            var buffer = new byte [16384];
            int len = buffer.Length;
            int bytesRead = 0;

            // Progress is reported only after a full hundredth of the file has arrived since the
            // last report. For 1,000,000 bytes that is 10,000; an unknown size is clamped to 0, so
            // every timed tick reports.
            long hundredth = totalBytes / 100;
            long currentHundredth = 0;

            long lastFileRead = 0;
            long currentFileRead = 0;

            long bytesPerSecond;
            ulong secondsRemaining;
            int speedUpdates = 0;

            decimal amount;
            string suffix;

            bool doPlaybackMode = responseStream == null || outputStream == null;
            bool firstIter = true;

            Utilities.FormatAmount ((ulong) totalBytes, out amount, out suffix);

            while (true) {
                if (!doPlaybackMode) {
                    bytesRead = responseStream.Read (buffer, 0, len);
                    if (bytesRead <= 0)
                        break;

                    currentHundredth += bytesRead;
                    currentFileRead += bytesRead;
                    totalSoFar += (ulong) bytesRead;

                    outputStream.Write (buffer, 0, bytesRead);
                } else {
                    currentFileRead = totalBytes;
                    totalSoFar += (ulong) totalBytes;
                }

                // Reports on the first read and then when at least a second has passed on the
                // shared stopwatch.
                if (firstIter || watch.ElapsedMilliseconds >= 1000) {
                    if (firstIter) {
                        firstIter = false;
                    }

                    // Bytes read since the last tick; with ticks about one second apart this is
                    // used as the speed in bytes per second.
                    bytesPerSecond = currentFileRead - lastFileRead;
                    lastFileRead = currentFileRead;

                    // Remaining time is the bytes left across all downloads divided by that rate;
                    // it is 0 when no bytes arrived or the total has been reached.
                    secondsRemaining = bytesPerSecond > 0 && totalSize > totalSoFar ? (totalSize - totalSoFar) / (ulong) bytesPerSecond : 0;

                    // On a timed tick with less than a hundredth read, the rate and counters still
                    // advance but the window is not updated.
                    if (doPlaybackMode || currentHundredth >= hundredth) {
                        double percentExact = Utilities.CalculatePercent (currentFileRead, totalBytes);
                        double percentDownloaded = Utilities.CalculatePercent (totalSoFar, totalSize);
                        decimal speedAmount;
                        string speedSuffix;
                        speedUpdates++;

                        Utilities.FormatSpeed ((ulong) bytesPerSecond, out speedAmount, out speedSuffix);
                        builderWindow.SetDownloadProgress (currentFileRead, totalBytes, percentExact, percentDownloaded, speedAmount, speedSuffix, TimeSpan.FromSeconds (secondsRemaining));
                        currentHundredth = 0;
                    }

                    watch.Restart ();
                    // In playback mode there is no stream to read, so the loop ends after the
                    // single report.
                    if (doPlaybackMode)
                        break;
                }
            }
        }

        /// <summary>
        /// Blocks until the task manager's initial task, which downloads the manifests, completes
        /// or times out; it returns at once if there is no such task or it has already finished.
        /// </summary>
        void WaitForDetection (InstallationState state, TasksManager tasksManager)
        {
            Step ("Waiting for manifests to finish downloading");

            var initialTask = tasksManager.InitialTask;
            if (initialTask != null && !initialTask.IsCompleted)
                tasksManager.WaitForTask (initialTask, "Initial"); // Waits until manifests are downloaded or timeout
        }

        /// <summary>
        /// Builds one component per download URL of every downloadable item and sums their sizes
        /// into totalSize, which DoDownload later uses for overall progress.
        /// </summary>
        void DetectionComplete (InstallationState state)
        {
            builderComponents = new List<OfflineBuilderComponent> ();

            Step ("Determining download size");
            totalSize = 0;
            ulong downloadSize;
            foreach (var kvp in InstallationState.Instance.SoftwareItems) {
                Installer.ISoftwareItem item = kvp.Value;
                if (!item.SupportsDownloads)
                    continue;

                // With several URLs, each name gets the URL's last segment, so item Foo with a URL
                // ending in /a.pkg becomes "Foo (a.pkg)".
                bool hasMoreURLs = item.AllDownloadURLs.Count > 1;
                foreach (string url in item.AllDownloadURLs) {
                    downloadSize = Utilities.GetDownloadSize (url, false);
                    totalSize += downloadSize;

                    builderComponents.Add (new OfflineBuilderComponent () {
                        Name = hasMoreURLs ? String.Format ("{0} ({1})", item.Name, url.Substring (url.LastIndexOf ('/') + 1)) : item.Name,
                        Url = url,
                        Size = downloadSize
                    });
                }
            }

            builderWindow.Components = builderComponents;

            decimal amount;
            string suffix;

            Utilities.FormatAmount (totalSize, out amount, out suffix);
            Step ("Total size: {0:F2} {1}", amount, suffix);
            // Tells the window that sizing is done, which allows the build to start.
            builderWindow.BackendReady (totalSize);
        }
    }
}
