/*
 * Base class for one installable component whose settings come from a manifest entry. Init must
 * run first, because nearly every member reads the dynamic Info it stores. EnqueueDownloads
 * gathers the main URL and the additional URLs into one DownloadServiceWorkItem.
 * EnqueueDownloadItem then records URL ownership, download size and per-drive disk needs in the
 * shared InstallationState singleton before queueing the item with the download service. Install
 * blocks until that item completes, re-enqueueing it if it finished unsuccessfully, then validates
 * it and installs each downloaded archive, relaying handler progress as events. Collected user
 * interactions and the documentation variables, conditions and executables are kept here for the
 * manual-install instructions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;

using Xamarin.Installer;
using Xamarin.Installer.Common;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Resources;

namespace Xamarin.Web.Installer.Installer
{
	public abstract class BaseSoftwareItem : ISoftwareItem
	{
		SoftwareItemState state;
		SoftwareItemDetectionResult detectionResult;
		/// <summary>
		/// Links each awaited work item to the event WaitForDownloadToFinish blocks on;
		/// ItemDownloadCompleted removes the entry and sets the event.
		/// </summary>
		Dictionary<DownloadServiceWorkItem, ManualResetEventSlim> downloadEvents;
		/// <summary>
		/// Stays null until the first AddUserInteraction call, which also rejects duplicates.
		/// </summary>
		List<IUserInteractionState> interactions;
		
		// Documentation
		Dictionary<string, string> docVariables;
		/// <summary>
		/// The three documentation maps stay null until their first Set call creates them with
		/// case-insensitive keys; until then every Get returns the default.
		/// </summary>
		Dictionary <string, bool> docConditions;
		Dictionary<string, DocExecutable> docExecutables;
		
		/// <summary>
		/// Handlers for these events are invoked synchronously on the thread that raises them,
		/// inside the On* helpers below.
		/// </summary>
		public event EventHandler <SoftwareItemProgressUpdateEventArgs> ProgressUpdate;
		public event EventHandler <SoftwareItemStatusUpdateEventArgs> StatusUpdate;
		public event EventHandler <SoftwareItemPostInstallEventArgs> PostInstall;
		public event EventHandler <SoftwareItemDetectionResultChangeEventArgs> ResultChange;
		public event EventHandler InstallationStart;
		public event EventHandler InstallationEnd;
		
		protected abstract string IconBaseName { get; }
		public abstract string ShortServerName { get; }
		public abstract bool NeedsUpdate();
		
		protected BaseSoftwareItem ()
		{
			// Assigned through the property, so the change hook runs only if Unknown differs from
			// the field's default value; no event handlers can be attached yet.
			DetectionResult = SoftwareItemDetectionResult.Unknown;
			downloadEvents = new Dictionary <DownloadServiceWorkItem, ManualResetEventSlim> ();
		}

		public Version InstalledVersion { get; protected set; }
		public string InstalledVersionTag { get; protected set; }
		public bool InstalledIsIncompatible { get; protected set; }
		public bool IsInstalled { get; protected set; }
		public bool NeedsInstall { get; set; }
		public bool UserInteractionRequired { get; protected set; }
		public bool DownloadsEnqueued { get; protected set; }
		public virtual bool HasAdditionalInfo { get; private set; }
		/// <summary>
		/// Members are resolved at run time, so the wrappers below check for null and return
		/// defaults until Init has stored an entry.
		/// </summary>
		public dynamic Info { get; protected set; }
		public SoftwareItemDetectionResult DetectionResult 
		{ 
			get { return detectionResult; }
			set {
				// The handler is called before the field is updated, so during the callback
				// DetectionResult still returns the old value and only the event args carry the
				// new one.
				if (detectionResult != value)
					OnDetectionResultChange (value);
				detectionResult = value;
			}
		}
		public Exception Exception { get; set; }
		
		/// <summary>
		/// Created on first read and handed out as object, so callers must cast it to
		/// SoftwareItemState.
		/// </summary>
		public object State {
			get {
				if (state == null)
					state = new SoftwareItemState ();
				return state;
			}
		}

		public bool LicenseShown { get; set; }
		public bool LicenseAccepted { get; set; }
		public bool InstallationCompleted { get; set; }
		public bool InstallationFailed { get; set; }
		
		public IList <XmlNode> ManualInstructionsRoot {
			get { return Info != null ? Info.ManualInstructionsRoot : null; }
		}
		
		/// <summary>
		/// Reading License is what sets LicenseIsRtf, so check LicenseIsRtf only after fetching
		/// License; overrides that return plain text must clear it themselves.
		/// </summary>
		protected virtual string GetLicense ()
		{
			LicenseIsRtf = true;
			return Utilities.GetLicenseFromResources (Info.GenericName, false);
		}
		
		public string License {
			get { return GetLicense (); }
		}
		
		public bool LicenseIsRtf { get; protected set; }
		
		/// <summary>
		/// Exceptions thrown by handlers are logged and swallowed here and in the other On*
		/// helpers, so a failing listener does not interrupt detection or installation.
		/// </summary>
		protected virtual void OnDetectionResultChange (SoftwareItemDetectionResult result)
		{
			if (ResultChange == null)
				return;

			try {
				ResultChange (this, new SoftwareItemDetectionResultChangeEventArgs () { DetectionResult = result, SoftwareItem = this });
			} catch (Exception ex) {
				Log.Exception ("Software item '{0}' detection result change event handler threw an exception.", ex, Name);
			}
		}

		protected virtual void OnPostInstall (SoftwareItemPostInstallEventArgs args)
		{
			if (PostInstall == null)
				return;

			try {
				PostInstall (this, args);
			} catch (Exception ex) {
				Log.Exception ("Post-install threw an exception.", ex);
			}
		}

		protected virtual void OnProgressUpdate (SoftwareItemProgressUpdateEventArgs args)
		{
			if (ProgressUpdate == null)
				return;
				
			try {
				ProgressUpdate (this, args);
			} catch (Exception ex) {
				Log.Exception ("Failed to update progress bar.", ex);
			}
		}

		protected virtual void OnInstallationStart ()
		{
			if (InstallationStart == null)
				return;
				
			try {
				InstallationStart (this, EventArgs.Empty);
			} catch (Exception ex) {
				Log.Exception ("Failed to update progress bar on installation start.", ex);
			}
		}

		protected virtual void OnInstallationEnd ()
		{
			if (InstallationEnd == null)
				return;
				
			try {
				InstallationEnd (this, EventArgs.Empty);
			} catch (Exception ex) {
				Log.Exception ("Failed to update progress bar on installation end.", ex);
			}
		}

		/// <summary>
		/// Unlike the On* helpers, this does not catch exceptions, so a throwing StatusUpdate
		/// handler propagates to whoever set the status.
		/// </summary>
		protected virtual void UpdateStatus (string statusText)
		{
			if (StatusUpdate == null)
				return;

			StatusUpdate (this, new SoftwareItemStatusUpdateEventArgs () { StatusText = statusText });
		}

		protected virtual void UpdateStatus (string format, params object[] parms)
		{
			// With no arguments, format is passed through untouched, so text containing braces
			// such as "{x}" is not run through String.Format and cannot raise a FormatException.
			if (parms == null || parms.Length == 0)
				UpdateStatus (format);
			else
				UpdateStatus (String.Format (format, parms));
		}
		
		public bool IsSelectable {
			get { return Info != null && Info.IsSelectable; }
		}

		public bool IsRequiredDependency { get; set; }
		
		public bool IsXamarin {
			get { return Info != null ? Info.IsXamarin : false; }
		}

		public int UIOrder {
			get { return Info != null ? Info.UIOrder : 0; }
		}

		public bool SelectedByDefault {
			get { return Info != null ? Info.SelectedByDefault : false; }
		}

		public bool IsLongRunning {
			get { return Info != null ? Info.IsLongRunning : false; }
		}
		
		public bool SelectedForInstallation { get; set; }
		public UserSelectionState UserSelectedForInstallation { get; set; }

		public IList <string> DependsOn {
			get { return Info != null ? Info.DependsOn : null; }
		}
		
		public IList <UpdateSelectionOption> SelectionOptions {
			get { return Info != null ? Info.SelectionOptions : null; }
		}
		
		public string Name {
			// Never null: an empty string is returned when Info or its Name is missing.
			get { return Info != null ? Info.Name ?? string.Empty : string.Empty; }
		}

		public string GenericName {
			get { return Info != null ? Info.GenericName ?? string.Empty : string.Empty; }
		}

		public string Note {
			get { return Info != null ? Info.Note : null; }
		}

		public ulong DownloadSize { get; protected set; }
		public virtual string VersionTag {
			get { return Info != null ? Info.VersionTag : string.Empty; }
		}
		
		/// <summary>
		/// Parses Info.Version, renders it for display and appends the tag after a space; version
		/// "1.2" with tag "beta" gives the rendered 1.2 followed by " beta".
		/// </summary>
		public string VersionFull {
			get {
				if (Info == null)
					return string.Empty;
				
				return CombineVersions (ConvertToVersion (Info.Version), VersionTag) ?? string.Empty;
			}
		}
		
		/// <summary>
		/// The raw manifest string, with no parsing and no tag appended.
		/// </summary>
		public virtual string VersionShort {
			get {
				if (Info == null)
					return string.Empty;
				
				return Info.Version ?? string.Empty;
			}
		}
		
		public string InstalledVersionFull {
			get { return CombineVersions (InstalledVersion, InstalledVersionTag); }
		}

		protected virtual string ProductIconName {
			get { return IconBaseName + "_product"; }
		}
		
		/// <summary>
		/// The four icon properties share one pattern: they load the named image and, if it is
		/// missing or has no image object, fall back to the matching "missingimage" resource. That
		/// fallback result is returned without being checked.
		/// </summary>
		public virtual IImageResource ProductIcon {
			get {
				var ret = Utilities.ImageResourceProvider.Load (ProductIconName);
				if (ret == null || ret.ImageObject == null)
					ret = Utilities.ImageResourceProvider.Load ("missingimage_product");

				return ret;
			}
		}
		
		protected virtual string RequirementIconName {
			get { return IconBaseName + "_requirement"; }
		}
		
		public virtual IImageResource RequirementIcon {
			get {
				var ret = Utilities.ImageResourceProvider.Load (RequirementIconName);
				if (ret == null || ret.ImageObject == null)
					ret = Utilities.ImageResourceProvider.Load ("missingimage_requirement");

				return ret;
			}
		}
		
		protected virtual string StepIconName {
			get { return IconBaseName + "_step"; }
		}
		
		public virtual IImageResource StepIcon {
			get {
				var ret = Utilities.ImageResourceProvider.Load (StepIconName);
				if (ret == null || ret.ImageObject == null)
					ret = Utilities.ImageResourceProvider.Load ("missingimage_step");

				return ret;
			}
		}
		
		protected virtual string IconName {
			get { return IconBaseName; }
		}
		
		public virtual IImageResource Icon {
			get {
				var ret = Utilities.ImageResourceProvider.Load (IconName);
				if (ret == null || ret.ImageObject == null)
					ret = Utilities.ImageResourceProvider.Load ("missingimage");

				return ret;
			}
		}
		
		/// <summary>
		/// Registers "TerminalApp" so that manual instructions can launch the Terminal application
		/// through /usr/bin/open. Init calls it.
		/// </summary>
		void InitPlatformDocExecutableVariables ()
		{
			SetDocExecutable (Constants.CommonManualInstallationDocExecutables.TerminalApp, new DocExecutable { Path = "/usr/bin/open", Arguments = new List <string> { "-a", "Terminal" } });
		}
		
		/// <summary>
		/// The default lists only the main URL, or an empty string when there is no Info;
		/// CalculateDownloadSize filters empty entries out.
		/// </summary>
		public virtual List <string> AllDownloadURLs {
			get {
				var ret = new List <string> ();
				ret.Add (Info != null ? Info.Url : string.Empty);
				
				return ret;
			}
		}

		public virtual List <string> NoInstallDownloadedPaths {
			get { return null; }
		}
		
		public virtual bool SupportsDownloads {
			get { return true; }
		}
		
		/// <summary>
		/// Return true when the override has installed the file itself; false makes
		/// InstallDownloadedItem fall back to the archive handler.
		/// </summary>
		protected virtual bool CustomArchiveInstallation (string file, bool needsAdminRights)
		{
			return false;
		}
		
		/// <summary>
		/// An empty URL is only logged. Any other URL must map to a path in the work item that
		/// still exists on disk. Non-install exceptions are wrapped, while InstallException is
		/// rethrown unchanged so its message survives.
		/// </summary>
		protected void InstallDownloadedItem (string url, InstallationArchiveHandler handler, DownloadServiceWorkItem download)
		{
			if (String.IsNullOrEmpty (url)) {
				Log.Debug ("Empty URL passed to downloaded item installer");
				return;
			}
			
			string file;
			if (!download.DownloadedFilePaths.TryGetValue (url, out file) || String.IsNullOrEmpty (file))
				throw new InstallException (String.Format ("{0} installation archive {1} not downloaded.", Name, url));
			
			if (!File.Exists (file))
				throw new InstallException (String.Format ("{0} installation archive {1} not found on disk.", Name, file));

			try {
				if (!CustomArchiveInstallation (file, Info.NeedsAdminRights))
					handler.Install (file, Info.NeedsAdminRights);
			} catch (InstallException) {
				throw;
			} catch (Exception ex) {
				throw new InstallException (String.Format ("Installation of software item '{0}' failed with exception.", Name), ex);
			}
		}
		
		/// <summary>
		/// Either returns true or throws; tryNumber only selects the waiting message and, through
		/// WaitForDownloadToFinish, whether a failed download is retried.
		/// </summary>
		public virtual bool Install (uint tryNumber)
		{
			WaitForDownloadToFinish (tryNumber);

			UpdateStatus ("{0}: installation in progress{1}", Name, IsLongRunning ? " (may take a long time)" : String.Empty);

			DownloadServiceWorkItem item = ValidateDownloadItem ();
			var archiveHandler = Utilities.ArchiveHandler;

			// Each handler progress message becomes a "Name: message" status plus a percentage
			// update for this component.
			archiveHandler.InstallationProgress += (object sender, InstallationProgressEventArgs e) => {
				UpdateStatus ("{0}: {1}", Name, e.Message);
				OnProgressUpdate (new SoftwareItemProgressUpdateEventArgs () { ProgressPercentage = e.Percentage });
			};

			// InstallationEnd is raised in the finally block, so listeners see the end event even
			// when an archive fails to install.
			OnInstallationStart ();
			try {
				string mainUrl = Info.Url;
				InstallDownloadedItem (mainUrl, archiveHandler, item);

				// The main archive is installed first. Entries that equal the main URL ignoring
				// case are skipped so that archive is not installed twice.
				foreach (DownloadItemUrl url in item.Urls) {
					if (url == null || String.Compare (url.Url, mainUrl, StringComparison.OrdinalIgnoreCase) == 0)
						continue;
					InstallDownloadedItem (url.Url, archiveHandler, item);
				}
			} finally {
				OnInstallationEnd ();
			}

			return true;
		}
		
		/// <summary>
		/// Trims the URL and returns the first manifest entry whose URL matches it ignoring case,
		/// or null when nothing matches or there is nothing to compare.
		/// </summary>
		protected AdditionalUrl GetAdditionalUrlInfo (string url)
		{
			List <AdditionalUrl> additionalUrls = Info.AdditionalUrls;
			url = url.SafeTrim ();
			if (String.IsNullOrEmpty (url) || additionalUrls == null || additionalUrls.Count == 0)
				return null;
			return additionalUrls.FirstOrDefault (au => au != null && !String.IsNullOrEmpty (au.Url) && String.Compare (url, au.Url, StringComparison.OrdinalIgnoreCase) == 0);
		}
		
		/// <summary>
		/// Subclasses override this to drop additional URLs from the download; by default every one
		/// is queued.
		/// </summary>
		protected virtual bool IsAdditionalDownloadNeeded (string url)
		{
			return true;
		}
		
		// This method is used to determine the file name under which the URL should be stored in temporary file system
		// even if there is no name included in the URL itself. Returning null will cause the base name to be derived
		// from the URL itself. Default implementation returns null. The only parameter to it is the URL in question.
		protected virtual string DestinationFileNameForURL (string url)
		{
			return null;
		}
		
		/// <summary>
		/// Without Info, or with neither a main URL nor additional URLs, no new work item is
		/// created and DownloadItem keeps its previous value. Only the main URL gets a custom
		/// destination file name, and every URL targets the system drive.
		/// </summary>
		public virtual void EnqueueDownloads ()
		{
			if (Info == null) {
				Log.Info ("No update information for component {0} while enqueueing downloads", Name);
				return;
			}

			string url = Info.Url;
			url = url.SafeTrim ();

			List <AdditionalUrl> additionalUrls = Info.AdditionalUrls;
			if (String.IsNullOrEmpty (url) && (additionalUrls == null || additionalUrls.Count == 0))
				return;
			
			this.DownloadItem = new DownloadServiceWorkItem () {
				Urls = new List <DownloadItemUrl> ()
			};
			
			if (!String.IsNullOrEmpty (url)) {
				Log.Debug ("Component {0} enqueuing URL {1}", Name, url);
				DownloadItem.Urls.Add (new DownloadItemUrl () {
					Url = url,
					DestinationFileName = DestinationFileNameForURL (url),
					DestinationDrive = Utilities.SystemDrive
				});
			}
			
			if (additionalUrls != null && additionalUrls.Count > 0) {
				foreach (AdditionalUrl au in additionalUrls) {
					url =  au == null ? null : au.Url.SafeTrim ();
					if (String.IsNullOrEmpty (url) || !IsAdditionalDownloadNeeded (url))
						continue;
					Log.Debug ("Component {0} enqueuing additional URL {1}", Name, url);
					DownloadItem.Urls.Add (new DownloadItemUrl () {
						Url = url,
						DestinationDrive = Utilities.SystemDrive
					});
				}
			}

			EnqueueDownloadItem (DownloadItem);
		}

		/// <summary>
		/// Priority follows the component's manifest position. Every non-empty URL is counted and
		/// mapped to this component in UrlOwnerMap. Nothing is queued when no URL is counted, which
		/// includes the case where the shared map is null.
		/// </summary>
		protected virtual void EnqueueDownloadItem (DownloadServiceWorkItem item)
		{
			if (item == null)
				return;

			item.Priority = Info.ManifestIndex;
			item.ClientName = this.Name;
			
			var downloadUrlsMap = InstallationState.Instance.UrlOwnerMap;
			int dlCount = 0;
			InstallationSizes sizes = InstallationState.Instance.InstallationSizes;
			// A size table without components is treated as absent, so sizes are then fetched per
			// URL by Utilities.GetDownloadSize instead.
			if (sizes != null && !sizes.HasComponents)
				sizes = null;
			
			if (downloadUrlsMap != null && item.Urls != null) {
				foreach (DownloadItemUrl itemUrl in item.Urls) {
					string url = itemUrl == null ? null : itemUrl.Url;
					if (String.IsNullOrEmpty (url))
						continue;
					dlCount++;
					downloadUrlsMap[url] = this;
					// An item re-enqueued after an unsuccessful attempt had its sizes counted when
					// it was first enqueued.
					if (item.DownloadFinished)
						continue;
					if (sizes == null) {
						this.DownloadSize += Utilities.GetDownloadSize (url, true, itemUrl.Headers, itemUrl.Cookies);
						continue;
					}
				
					try {
						long dataSize, packageSize;
						// URLs missing from the precomputed table add nothing. The unpacked data
						// size is charged to the system drive and the package size to the
						// download's destination drive.
						if (!sizes.GetSizes (url, out packageSize, out dataSize))
							continue;
						UpdateDiskRequirementsForDrive (Utilities.SystemDrive, dataSize);
						UpdateDiskRequirementsForDrive (itemUrl.DestinationDrive, packageSize);
						this.DownloadSize += (ulong)packageSize;
					} catch {
						// ignore
					}
				}
			}
			
			if (dlCount == 0)
				return;
				
			DownloadsEnqueued = true;
			// Cleared before queueing, so a waiter polling a re-enqueued item waits for the new
			// attempt instead of returning at once.
			item.DownloadFinished = false;
			TasksManager.Instance.DownloadService.DownloadItems.Enqueue (item);
		}
		
		/// <summary>
		/// Adds to the running total for a trimmed drive name. A drive already at 100 with dataSize
		/// 250 becomes 350, while negative sizes and blank drives are ignored.
		/// </summary>
		void UpdateDiskRequirementsForDrive (string drive, long dataSize) 
		{
			drive = drive == null ? String.Empty : drive.Trim ();
			if (dataSize < 0 || String.IsNullOrEmpty (drive))
				return;
			
			Dictionary <string, long> driveMap = InstallationState.Instance.RequiredDiskSpace;
			if (driveMap == null)
				return;
			
			long currSize;
			
			if (!driveMap.TryGetValue (drive, out currSize))
				driveMap[drive] = dataSize;
			else
				driveMap[drive] = dataSize + currSize;
		}
		
		/// <summary>
		/// Uses DownloadItem when no item is given. It returns at once if there is nothing to wait
		/// for or the item already succeeded, and re-enqueues an item that finished unsuccessfully
		/// before waiting again.
		/// </summary>
		protected void WaitForDownloadToFinish (uint tryNumber, DownloadServiceWorkItem item = null)
		{
			if (item == null)
				item = DownloadItem;
			
			if (item == null || (item.DownloadFinished && item.DownloadSuccessful))
				return;

			if (item.Urls == null || item.Urls.Count == 0)
				return;

			if (tryNumber <= 1)
				UpdateStatus (Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_Installer_BaseSoftwareItem.WaitingForDownloadToFinish, Name);
			else
				UpdateStatus (Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_Installer_BaseSoftwareItem.WaitingForDownloadToFinishRetry, Name, tryNumber);

			if (item.DownloadFinished) {
				Log.Info ("{0} download failed, retrying.", Name);
				EnqueueDownloadItem (item);
			}
			
			using (ManualResetEventSlim evt = new ManualResetEventSlim (false)) {
				try {
					lock (downloadEvents)
						downloadEvents [item] = evt;
					item.Completed += ItemDownloadCompleted;
					
					Log.Info ("{0} is waiting for download to finish.", Name);
					// Wakes each second. It exits when the completion event is set or when
					// DownloadFinished is seen on a poll, and the cancellation token makes Wait
					// throw OperationCanceledException.
					while (!evt.Wait (1000, InstallationState.Instance.CancellationToken)) {
						if (item.DownloadFinished) {
							Log.Debug ("{0} item downloaded", Name);
							return;
						}
					}
				} catch (Exception) {
					throw;
				} finally {
					// The wait can end on the poll or by cancellation before Completed fires.
					item.Completed -= ItemDownloadCompleted;
					lock (downloadEvents)
						downloadEvents.Remove (item);
				}
			}
		}
		
		/// <summary>
		/// Throws InstallException in three cases: there is no work item, the download was not
		/// successful (the download exception is passed on as the inner exception), or no file
		/// paths were recorded.
		/// </summary>
		protected virtual DownloadServiceWorkItem ValidateDownloadItem ()
		{
			DownloadServiceWorkItem item = DownloadItem;
			if (item == null) {
				Log.Error ("{0}: no download item present.", Name);
				throw new InstallException (String.Format (Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_Installer_BaseSoftwareItem.NoDownloadItem, Name));
			}

			if (!item.DownloadSuccessful) {
				if (item.DownloadException != null)
					Log.Exception ("{0}: download failed with exception.", item.DownloadException, Name);
				else
					Log.Error ("{0}: download failed.", Name);
				throw new InstallException (String.Format (Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_Installer_BaseSoftwareItem.DownloadFailedException, Name), item.DownloadException);
			}

			var paths = item.DownloadedFilePaths;
			if (paths == null || paths.Count == 0) {
				Log.Error ("{0}: download completed but no downloaded files found.", Name);
				throw new InstallException (Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_Installer_BaseSoftwareItem.DownloadFailedNoFiles);
			}
			
			return item;
		}
		
		/// <summary>
		/// Unsubscribes from this component's own DownloadItem rather than the sender. It then
		/// wakes the waiter registered for the completed item; completion of an item that has no
		/// entry does nothing.
		/// </summary>
		void ItemDownloadCompleted (object sender, DownloadServiceWorkItemCompletedEventArgs e)
		{
			this.DownloadItem.Completed -= ItemDownloadCompleted;
			ManualResetEventSlim evt;
			lock (downloadEvents) {
				if (downloadEvents.TryGetValue (e.Item, out evt)) {
					downloadEvents.Remove (e.Item);
					evt.Set ();
				}
			}
		}
		
		public virtual void Cleanup ()
		{
		}
		
		/// <summary>
		/// Skipped once a size is known, for example after EnqueueDownloadItem accumulated one.
		/// Each URL goes through CreateDownloadItemUrl so that overrides can supply request details
		/// such as headers or cookies.
		/// </summary>
		public virtual void CalculateDownloadSize ()
		{
			if (DownloadSize != 0 || AllDownloadURLs == null)
				return;
			
			DownloadSize = Utilities.GetDownloadSize (AllDownloadURLs.Where (u => !String.IsNullOrEmpty (u)).Select (u => CreateDownloadItemUrl (u)));
		}
		
		protected virtual DownloadItemUrl CreateDownloadItemUrl (string url)
		{
			return new DownloadItemUrl () {
				Url = url
			};
		}
		
		public DownloadServiceWorkItem DownloadItem { get; protected set; }
		
		/// <summary>
		/// Null and already-added interactions are ignored; any accepted one marks the component as
		/// needing user interaction.
		/// </summary>
		protected void AddUserInteraction (IUserInteractionState interaction)
		{
			if (interaction == null)
				return;
			
			if (interactions == null)
				interactions = new List <IUserInteractionState> ();
			else if (interactions.Contains (interaction))
				return;
			
			UserInteractionRequired = true;
			interactions.Add (interaction);
		}

		/// <summary>
		/// Copies the non-null interactions into the shared InstallationState list. Each call
		/// appends them again.
		/// </summary>
		public virtual void ScheduleUserInteractions ()
		{
			if (interactions == null || interactions.Count == 0)
				return;
			
			InstallationState installationState = InstallationState.Instance;
			foreach (IUserInteractionState interaction in interactions) {
				if (interaction == null)
					continue;
				installationState.UserInteractions.Add (interaction);
			}
		}
		
		public virtual void UserInteractionComplete (IUserInteractionState state)
		{
		}
		
		public virtual bool CanProceedWithIncompatiblePresent ()
		{
			return false;
		}
		
		public bool IsDocConditionSet (string name, bool defaultValue = false)
		{
			return GetDocDictionaryValue <bool> (name, defaultValue, docConditions);
		}
		
		protected void SetDocCondition (string name, bool value)
		{
			SetDocDictionaryValue <bool> (name, value, ref docConditions);
		}
		
		/// <summary>
		/// A null default becomes an empty string, so a missing name yields "" unless a caller
		/// passes another default.
		/// </summary>
		public virtual string GetDocVariableValue (string name, string defaultValue = null)
		{
			return GetDocDictionaryValue <string> (name, defaultValue ?? String.Empty, docVariables);
		}
		
		protected void SetDocVariableValue (string name, string value)
		{
			SetDocDictionaryValue <string> (name, value, ref docVariables);
		}

		public virtual DocExecutable GetDocExecutable (string name)
		{
			return GetDocDictionaryValue <DocExecutable> (name, null, docExecutables);
		}
		
		protected void SetDocExecutable (string name, DocExecutable value)
		{
			SetDocDictionaryValue <DocExecutable> (name, value, ref docExecutables);
		}
		
		/// <summary>
		/// Returns the default for an empty map, a blank name or an unknown key. Because keys are
		/// trimmed and compared ignoring case, a value set as "Version" is found by " version ".
		/// </summary>
		T GetDocDictionaryValue <T> (string name, T defaultValue, Dictionary <string, T> dict)
		{
			if (dict == null || dict.Count == 0)
				return defaultValue;

			name = name.SafeTrim ();
			T ret;
			if (String.IsNullOrEmpty (name) || !dict.TryGetValue (name, out ret))
				ret = defaultValue;

			return ret;
		}
		
		/// <summary>
		/// A blank name throws ArgumentNullException. The map is passed by ref so that the lazily
		/// created case-insensitive dictionary is stored back into the field.
		/// </summary>
		void SetDocDictionaryValue <T> (string name, T value, ref Dictionary <string, T> dict)
		{
			name = name.SafeTrim ();
			if (String.IsNullOrEmpty (name))
				throw new ArgumentNullException ("name");
			if (dict == null)
				dict = new Dictionary <string, T> (StringComparer.OrdinalIgnoreCase);
			dict [name] = value;
		}

		/// <summary>
		/// By default there is no additional info, so all three outputs are null and the method
		/// returns false.
		/// </summary>
		public virtual bool GetAdditionalInfo (out string linkTitle, out string title, out string detail)
		{
			linkTitle = null;
			title = null;
			detail = null;
			return false;
		}		
		
		/// <summary>
		/// Info must be stored before the seeding below, because Name and VersionFull read it. The
		/// Name, Url and Version documentation variables come from the manifest entry.
		/// </summary>
		public virtual void Init (UpdateInfo info)
		{
			if (info == null)
				throw new ArgumentNullException ("info");
			
			Info = info;
			SetDocVariableValue (Constants.CommonManualInstallationDocVariables.Name, Name);
			SetDocVariableValue (Constants.CommonManualInstallationDocVariables.Url, info.Url);
			SetDocVariableValue (Constants.CommonManualInstallationDocVariables.Version, VersionFull);
			
			InitPlatformDocExecutableVariables ();
		}
		
		public virtual bool AreSelectionOptionsValid (out string errorMessage)
		{
			errorMessage = null;
			return true;
		}
		
		public virtual void SelectionOptionsChanged ()
		{
		}
		
		Version ConvertToVersion (string v)
		{
			return v.AsVersion ();
		}
		
		string CombineVersions (Version main, string tag)
		{
			return CombineVersions (main.RenderForUser (), tag);
		}
		
		/// <summary>
		/// The tag is trimmed and appended after a space only when it is not blank, so main "2.0"
		/// with tag " rc1 " gives "2.0 rc1" and a blank tag gives "2.0".
		/// </summary>
		string CombineVersions (string main, string tag)
		{
			string trimmedTag = (tag ?? String.Empty).Trim ();
			if (!String.IsNullOrEmpty (trimmedTag))
				return main + " " + trimmedTag;

			return main;
		}

	}
}
