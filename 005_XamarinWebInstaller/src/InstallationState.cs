/*
 * Holds the installer's process-wide state as a singleton that is created on first access. The
 * constructor registers the software item handler types, reads the offline mode and store path
 * from app settings, starts the duration stopwatch, creates the cancellation source and subscribes
 * to the error service, so posted errors are collected and raised again. SetInstallationPath
 * writes manifest XML to a temp file and drops any loaded lists. The UpdateList and SoftwareItems
 * getters then call EnsureLists, which parses the manifest's Update elements into UpdateInfo and
 * software item pairs, removes items that others disable, and reads the manual-instruction and
 * welcome page settings. Other code fills in the license items, user interactions, download sizes
 * and URL owners.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Threading;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;

using Xamarin.Web.Installer.Installer;
using Xamarin.Web.Installer.Reporting;
using Xamarin.Installer.Common;

namespace Xamarin.Web.Installer
{
	public sealed class InstallationState
	{
		static object instanceCreationLock = new object ();
		
		/// <summary>
		/// The constructor replaces this initial value with InProgress through the Status setter.
		/// </summary>
		InstallationStatus installationStatus = InstallationStatus.InvalidStatus;
		
		static InstallationState instance;
		/// <summary>
		/// Null means the manifest has not been parsed. EnsureLists uses this as its "already
		/// loaded" test, and SetInstallationPath resets it to null so the next access parses again.
		/// </summary>
		List <UpdateInfo> updateList;
		List <IUserInteractionState> userInteractions;
		/// <summary>
		/// Maps manifest generic names to item types, ignoring case. Names not in the table get
		/// GenericSoftwareItem.
		/// </summary>
		Dictionary <string, Type> softwareItemHandlers;
		Dictionary <UpdateInfo, ISoftwareItem> softwareItems;
		/// <summary>
		/// Add and RemoveLicenseItem take this lock. The LicenseItems getter returns the list
		/// without taking it.
		/// </summary>
		object licenseItemsLock = new object ();
		/// <summary>
		/// Keys are compared case-sensitively. Only the first item for each generic name is kept,
		/// and items disabled by other items are removed.
		/// </summary>
		Dictionary <string, ISoftwareItem> softwareItemMap;
		Dictionary<string, ulong> downloadSizes;
		Dictionary <string, ISoftwareItem> urlOwnerMap;
		List<ISoftwareItem> licenseItems;
		SynchronizedCollection<ErrorContext> postedErrors;
		Stopwatch duration;
		Dictionary <string, long> requiredDiskSpace;
		string welcomeUrl;

		/// <summary>
		/// This event is raised whenever an error was posted through the error service and converted into an error context.
		/// </summary>
		public event EventHandler <ErrorServiceErrorPostedEventArgs> ErrorPosted;
		
		/// <summary>
		/// Returns a cancellation token source that can be used to cancel running installation operations
		/// </summary>
		public CancellationTokenSource CancellationTokenSource {
			get;
			private set;
		}

		/// <summary>
		/// Cancellation token obtained from a cancellation token source. Can be used to cancel operations (eg. downloads).
		/// </summary>
		public CancellationToken CancellationToken {
			get;
			private set;
		}

		/// <summary>
		/// Current error context (or null)
		/// </summary>
		public ErrorContext ErrorContext {
			get;
			set;
		}

		/// <summary>
		/// Path to the MonoDevelop binary that will be launched with a 
		/// select solution after installation is complete.
		/// </summary>
		public string MonoDevelopPath { get; set; }
		
		/// <summary>
		/// Name of MonoDevelop app bundle
		/// </summary>
		public string MonoDevelopName { get; set; }
		
		/// <summary>
		/// True if software items have been enumerated
		/// </summary>
		public bool ItemsLoaded {
			get;
			private set;
		}
		
		/// <summary>
		/// Path to the list of software to install
		/// </summary>
		public string InstallationListPath {
			get;
			private set;
		}
		
		/// <summary>
		/// True if the installation ended in failure (trap all processes here).
		/// </summary>
		public bool Failure { get; set; }
		
		/// <summary>
		/// True if all steps have been computed.
		/// </summary>
		public bool AllStepsCompleted { get; set; }

		/// <summary>
		/// Can be set on a per-user basis
		/// </summary>
		public bool IgnoreDiskSpace { get; set; }
		
		/// <summary>
		/// This should load URLs from baked file
		/// </summary>
		public bool OfflineMode {
			get;
			private set;
		}
		
		/// <summary>
		/// Absolute path to the local Offline Store
		/// </summary>
		public string OfflineStorePath {
			get;
			private set;
		}
		
		/// <summary>
		/// Creates OfflineStore from remote zips during the build process
		/// </summary>
		public bool OfflineBuildMode {
			get;
			set;
		}
		
		/// <summary>
		/// CSS for manual installation instruction pages
		/// </summary>
		public string ManualInstructionsCSS {
			get;
			private set;
		}

		/// <summary>
		/// Text that goes on the manual installation page, before the instruction lists.
		/// </summary>
		public XmlNode ManualInstructionsIntro {
			get;
			private set;
		}

		/// <summary>
		/// Holds required install space by mount path
		/// </summary>
		public Dictionary<string, long> RequiredDiskSpace {
			get { return requiredDiskSpace; }
		}

		/// <summary>
		/// True only when at least one non-null interaction reports that it is visible. An empty
		/// list or a list of hidden interactions gives false.
		/// </summary>
		public bool UserInteractionNeeded {
			get {
				if (userInteractions == null || userInteractions.Count == 0)
					return false;

				return userInteractions.Any (i => i != null && i.IsVisible ());
			}
		}

		public List <IUserInteractionState> UserInteractions {
			get {
				if (userInteractions == null)
					userInteractions = new List <IUserInteractionState> ();
				return userInteractions;
			}
		}

		public InstallationStatus Status {
			get { return installationStatus; }
			// AbortedByUser, Failed and UnhandledException also set Failure to true. No status
			// clears Failure, so it stays true once set.
			set {
				switch (value) {
					case InstallationStatus.Completed:
					case InstallationStatus.InProgress:
					case InstallationStatus.Successful:
						break;
					case InstallationStatus.AbortedByUser:
					case InstallationStatus.Failed:
					case InstallationStatus.UnhandledException:
						Failure = true;
						break;
					case InstallationStatus.InvalidStatus:
						break;
				}
				installationStatus = value;
			}
		}
		
		public InstallationFailureCause FailureCause { get; set; }
		public bool DownloadFailure { get; set; }		
		public List <string> SummaryLines { get; private set; }

		public AggregateException DetectionException { get; set; }
		public bool DetectionComplete { get; set; }

		/// <summary>
		/// Available after EnsureLists() has been called.
		/// </summary>
		public uint NumberOfInstallations {
			// Recomputed on every read from softwareItems without calling EnsureLists, so it reads
			// 0 until the lists have been loaded by some other access.
			get {
				return CalculateNumberOfInstallations ();
			}
		}

		/// <summary>
		/// Maps file names to installer download sizes for installer progress calculation.
		/// </summary>
		public Dictionary <string, ulong> DownloadSizes {
			get {
				if (downloadSizes == null)
					downloadSizes = new Dictionary <string, ulong> (StringComparer.Ordinal);
				return downloadSizes;
			}
		}

		/// <summary>
		/// Determine which ISoftwareItem object is the owner of the given download URL.  Used to detect which software owns the license currently being downloaded.
		/// </summary>
		public Dictionary <string, ISoftwareItem> UrlOwnerMap {
			get {
				if (urlOwnerMap == null)
					urlOwnerMap = new Dictionary <string, ISoftwareItem> (StringComparer.Ordinal);
				return urlOwnerMap;
			}
		}

		/// <summary>
		/// A list of items that have license terms that need to be shown to the user
		/// </summary>
		public List <ISoftwareItem> LicenseItems {
			get {
				return licenseItems;
			}
		}

		public bool HaveItemsWithLicenses {
			get {
				return licenseItems != null && licenseItems.Count > 0;
			}
		}

		public List <UpdateInfo> UpdateList {
			get {
				EnsureLists ();
				return updateList;
			}
		}

		public Dictionary <UpdateInfo, ISoftwareItem> SoftwareItems {
			get {
				EnsureLists ();
				return softwareItems;
			}
		}

		/// <summary>
		/// Returns a read-only view of the synchronized collection. The constructor always creates
		/// that collection, so the null branch is not reached through the shown code.
		/// </summary>
		public IList<ErrorContext> PostedErrors {
			get {
				if (postedErrors == null)
					return null;
				return postedErrors.AsReadOnly ();
			}
		}

		public InstallationSizes InstallationSizes { get; internal set; }

		public double Duration {
			// Seconds since the singleton was constructed, because the stopwatch starts in the
			// constructor.
			get { return duration.Elapsed.TotalSeconds; }
		}

		/// <summary>
		/// Page to show when installation is aborted by the user
		/// </summary>
		public string AbortedPageName { get; set; }
		
		/// <summary>
		/// Private, so the only way to obtain an instance is the Instance property.
		/// </summary>
		InstallationState ()
		{
			// First create the basics that other bits here require
			softwareItemHandlers = new Dictionary <string, Type> (StringComparer.OrdinalIgnoreCase) {
				{"ASDK", typeof (AndroidSoftwareItem)},
				{"XAndroid", typeof (MonoAndroidSdkSoftwareItem)},
				{"XAP", typeof (XAPSoftwareItem)},
				{"FRC", typeof (FirstRunContentSoftwareItem)},
				{"HAXM", typeof (HAXMSoftwareItem)},
				{"XProfiler", typeof (ProfilerSoftwareItem)},
				{"XInspector", typeof (InspectorSoftwareItem)}
			};
			// Runs before any manifest parsing, so GetSoftwareItem sees the complete handler
			// table.
			Utilities.RegisterPlatformSpecificSoftwareItemHandlers (softwareItemHandlers);

			requiredDiskSpace = new Dictionary<string, long> (StringComparer.OrdinalIgnoreCase);
			// Set through the property, where InProgress leaves Failure false.
			Status = InstallationStatus.InProgress;
			FailureCause = InstallationFailureCause.Other;

			CancellationTokenSource = new CancellationTokenSource ();
			// The token is captured once. Cancelling CancellationTokenSource cancels every
			// operation that holds this token.
			CancellationToken = CancellationTokenSource.Token;

			postedErrors = new SynchronizedCollection<ErrorContext> ();
			duration = new Stopwatch ();
			duration.Start ();
			
			// Offline mode is on only when the setting parses as the boolean true. Values such as
			// "1" or "yes" fail TryParse and leave it off.
			string offlineMode = (ConfigurationManager.AppSettings["OfflineMode"] ?? string.Empty).Trim ();
			if (String.IsNullOrEmpty (offlineMode)) {
				OfflineMode = false;
			} else {
				bool mode;
				OfflineMode = (Boolean.TryParse (offlineMode, out mode) && mode);
			}
			
			if (OfflineMode) {
				var appSettings = ConfigurationManager.AppSettings;
				var offlineStorePath = (appSettings["OfflineStorePath"] ?? string.Empty).Trim ();
				// With no configured path, the default store name is resolved against the folder
				// three levels above the assembly's directory. For an assembly in /A/B/C/D, that
				// folder is /A.
				if (String.IsNullOrEmpty (offlineStorePath)) {
					offlineStorePath = Constants.DefaultOfflineStorePath;
					var dir = Path.GetDirectoryName (GetType().Assembly.Location);
					dir = Path.Combine (dir, "..", "..", "..");
					offlineStorePath = Path.GetFullPath (Path.Combine (dir, offlineStorePath));
				}
				if (offlineStorePath.StartsWith ("file://", StringComparison.OrdinalIgnoreCase)) {
					var offlineStoreUri = new Uri (offlineStorePath);
					offlineStorePath = offlineStoreUri.LocalPath;
				}
				
				OfflineStorePath = offlineStorePath;
				Log.Debug("Offline store path is {0}", OfflineStorePath);
			}
			else {
				OfflineStorePath = string.Empty;
			}

			ErrorService.Instance.ErrorPosted += ErrorService_ErrorPosted;
		}

		/// <summary>
		/// Stores the context first. If storing fails, the local ErrorPosted event is not raised.
		/// Exceptions from handlers are logged and not passed back to the error service.
		/// </summary>
		void ErrorService_ErrorPosted (object sender, ErrorServiceErrorPostedEventArgs e)
		{
			if (e.Context == null)
				return;

			try {
				postedErrors.Add (e.Context);
			} catch (Exception ex) {
				Log.Exception ("Failed to store error in collection.", ex);
				return;
			}

			if (ErrorPosted == null)
				return;

			try {
				ErrorPosted (this, e);
			} catch (Exception ex) {
				Log.Exception ("Posted error handler failed.", ex);
			}
		}

		/// <summary>
		/// Double-checked locking: the lock is taken only while no instance exists, and the second
		/// null test stops two threads from both constructing one.
		/// </summary>
		public static InstallationState Instance {
			get {
				if (instance == null) {
					lock (instanceCreationLock) {
						if (instance == null)
							instance = new InstallationState ();
					}
				}
				return instance;
			}
		}

		/// <summary>
		/// Does not trigger EnsureLists. It returns null before the lists are loaded, for a blank
		/// name, or for an unknown name. The lookup trims the name and compares case-sensitively.
		/// </summary>
		public ISoftwareItem GetSoftwareItemByGenericName (string name)
		{
			if (softwareItemMap == null || softwareItemMap.Count == 0)
				return null;

			name = (name ?? string.Empty).Trim ();
			if (name.Length == 0)
				return null;

			ISoftwareItem ret;
			if (!softwareItemMap.TryGetValue (name, out ret))
				return null;

			return ret;
		}

		public void ClearPostedErrors ()
		{
			if (postedErrors == null || postedErrors.Count == 0)
				return;
			postedErrors.Clear ();
		}

		public void OpenWelcomePage ()
		{
			// welcomeUrl stays null until EnsureLists has read an absolute Global/WelcomeUrl from
			// the manifest.
			Utilities.OpenUrlInDefaultBrowser (welcomeUrl);
		}
		
		/// <summary>
		/// Adds an item containing license the user has to read
		/// </summary>
		public void AddLicenseItem (ISoftwareItem si)
		{
			// A null item is ignored. An item whose trimmed license text is empty is logged and
			// not added, and the Contains check skips an item that is already in the list.
			if (si == null)
				return;

			string license = (si.License ?? String.Empty).Trim ();
			if (license.Length == 0) {
				Log.Warning ("Software item {0} wants to show license but it has none", si);
				return;
			}
			
			lock (licenseItemsLock) {
				if (licenseItems == null)
					licenseItems = new List <ISoftwareItem> ();
				if (!licenseItems.Contains (si))
					licenseItems.Add (si);
			}
		}

		/// <summary>
		/// A null item, or a list that has not been created or is empty, makes this a no-op.
		/// </summary>
		public void RemoveLicenseItem (ISoftwareItem si)
		{
			if (si == null)
				return;

			lock (licenseItemsLock) {
				if (licenseItems == null || licenseItems.Count == 0)
					return;

				licenseItems.Remove (si);
			}
		}
		
		/// <summary>
		/// After items are loaded, calls without force are ignored. Empty text throws unless force
		/// is set, in which case nothing changes. Each accepted call writes the XML to a new temp
		/// file.
		/// </summary>
		public void SetInstallationPath (string xmlText, bool force = false)
		{
			if (!force && ItemsLoaded)
				return;
			
			if (String.IsNullOrEmpty (xmlText)) {
				if (!force)
					throw new InstallException (Resources.Xamarin_Web_Installer_Installer_InstallationState.CannotContinueWithoutManifest);
				return;
			}
			
			string path = Path.GetTempFileName ();
			FileStream fs = null;
			
			try {
				fs = new FileStream (path, FileMode.Create, FileAccess.Write, FileShare.None);
			} catch (Exception ex) {
				throw new InstallException (Resources.Xamarin_Web_Installer_Installer_InstallationState.CannotWriteManifestToFile, ex);
			}
			
			try {
				using (var sw = new StreamWriter (fs, Encoding.UTF8)) {
					sw.Write (xmlText);
					sw.Flush ();
				}
				
				// The path is recorded only after the write has fully succeeded, so a failed write
				// leaves the previous manifest path in place.
				InstallationListPath = path;
			} catch (Exception ex) {
				throw new InstallException (Resources.Xamarin_Web_Installer_Installer_InstallationState.CannotWriteManifestToFile, ex);
			}
			
			// Dropping both lists makes the next UpdateList or SoftwareItems access call
			// EnsureLists again and parse the new file.
			if (updateList != null) {
				updateList.Clear ();
				updateList = null;
			}
			
			if (softwareItems != null) {
				softwareItems.Clear ();
				softwareItems = null;
			}
		}

		/// <summary>
		/// Counts items that need installing, leaving out selectable items that are not selected.
		/// With three items, one not needing install, one selectable but unselected, and one
		/// needing install and not selectable, the result is 1.
		/// </summary>
		uint CalculateNumberOfInstallations ()
		{
			if (softwareItems == null || softwareItems.Count == 0)
				return 0;

			return (uint) softwareItems.Count (item => {
				ISoftwareItem si = item.Value;
				if (si == null)
					return false;
				if (!si.NeedsInstall || (si.IsSelectable && !si.SelectedForInstallation))
					return false;
				return true;
			});
		}

		void EnsureLists ()
		{
			if (updateList != null)
				return;

			ItemsLoaded = false;
			Log.Info ("Determining list of software items to install.");

			string manifestPath = (InstallationListPath ?? string.Empty).Trim ();
			bool havePath = manifestPath.Length > 0;
			
			// A blank path always throws. For a set path that is missing on disk, the embedded
			// fallback is tried, and it counts only if a file then exists at that same path. Any
			// exception from the fallback also ends in the throw.
			if (!havePath || !File.Exists (manifestPath)) {
				bool extracted = false;
				if (havePath) {
					try {
						Log.Info ("Manifest file not found. Retrieving the embedded copy.");
						Utilities.FallBackToEmbeddedManifest (this);
						extracted = File.Exists (manifestPath);
					} catch {
					}
				}
				
				if (!extracted)
					throw new InstallException (Resources.Xamarin_Web_Installer_Installer_InstallationState.NoManifestFile);
			}
			
			var items = new Dictionary <UpdateInfo, ISoftwareItem> ();
			var map = new Dictionary <string, ISoftwareItem> (StringComparer.Ordinal);
			var updates = new List <UpdateInfo> ();

			var doc = new XmlDocument ();
			doc.XmlResolver = null;
			doc.Load (manifestPath);
			XmlNodeList nodes = doc.DocumentElement.SelectNodes ("Update");

			Log.Debug ("Processing update nodes from the manifest.");
			// Numbering starts at 1 and advances only for element nodes, in document order.
			uint i = 1;
			ISoftwareItem si;
			UpdateInfo info;
			foreach (XmlNode node in nodes) {
				var e = node as XmlElement;
				if (e == null)
					continue;
				info = new UpdateInfo (e, i++);
				updates.Add (info);
				si = GetSoftwareItem (info);
				// Items are keyed by their UpdateInfo. The name map keeps the first item seen for
				// each generic name.
				items [info] = si;
				if (!map.ContainsKey (si.GenericName))
					map [si.GenericName] = si;
			}

			// Ids are collected from every item, including items that are themselves disabled by
			// another one.
			var idsToRemove = new List <string> ();

			// Optimize things by removing software items that are going to be disabled by others
			foreach (var kvp in items) {
				if (kvp.Key.DisablesSoftwareItems == null || kvp.Key.DisablesSoftwareItems.Count == 0)
					continue;
				idsToRemove.AddRange (kvp.Key.DisablesSoftwareItems);
			}

			foreach (var id in idsToRemove) {
				// Find returns only the first update with that generic name, so that single entry
				// is removed from items. It stays in updateList.
				info = updates.Find ((UpdateInfo u) => {
					return String.Compare (u.GenericName, id, StringComparison.Ordinal) == 0;
				});
				
				if (info == null)
					continue;
				if (items.ContainsKey (info))
					items.Remove (info);

				if (map.ContainsKey (id))
					map.Remove (id);
			}

			// Set with the maps, so a manifest that fails to load or parse is read again on the
			// next call.
			updateList = updates;
			softwareItems = items;
			softwareItemMap = map;
			// Set only after both maps are assigned, so a true value means the lookups are
			// populated.
			ItemsLoaded = true;

			XmlNode css = doc.DocumentElement.SelectSingleNode ("ManualInstructionsStyleSheet");
			if (css != null)
				ManualInstructionsCSS = css.InnerText;

			XmlNode intro = doc.DocumentElement.SelectSingleNode ("ManualInstructionsIntro");
			if (intro != null)
				ManualInstructionsIntro = intro;

			// The welcome URL has to be absolute. A malformed value is logged and leaves
			// welcomeUrl null.
			Uri welcomeUri = null;
			XmlNode welcomeNode = doc.DocumentElement.SelectSingleNode ("Global/WelcomeUrl");
			if (welcomeNode != null) {
				try {
					welcomeUri = new Uri (welcomeNode.InnerText.Trim (), UriKind.Absolute);
				} catch (Exception ex) {
					Log.Warning ("Malformed welcome URL. It will not be open at the end of installation. {0}", ex.Message);
				}
			}
			welcomeUrl = welcomeUri == null ? null : welcomeUri.ToString ();
		}

		/// <summary>
		/// An empty generic name, or one with no registered handler, gets GenericSoftwareItem. The
		/// type is created through its parameterless constructor and then initialised with the
		/// update info.
		/// </summary>
		ISoftwareItem GetSoftwareItem (UpdateInfo info)
		{
			Type t;
			string genericName = info.GenericName;

			Log.Debug ("Creating and initializing software item '{0}'", info.Name);
			if (String.IsNullOrEmpty (genericName) || !softwareItemHandlers.TryGetValue (genericName, out t) || t == null)
				t = typeof (GenericSoftwareItem);

			var ret = Activator.CreateInstance (t) as ISoftwareItem;
			if (ret == null) {
				Log.Error ("Invalid software item programmatic type");
				return null;
			}

			ret.Init (info);
			
			return ret;
		}

		public XcodeRequirementStatus XcodeRequirement { get; set; }
		public bool XCodeIsMissing { get; set; }
	}
}
