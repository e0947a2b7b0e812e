/*
 * Works out whether an Android SDK install, its NDK and its emulator devices (AVDs) need updating,
 * then downloads and installs whatever is missing. Init and InitInstaller read the manifest and
 * build one installation set, which lists platform API levels, each with the system images its
 * AVDs need. They hand that set to an AndroidSDKInstaller, which discovers SDK instances on disk.
 * NeedsUpdate picks an instance or flags that the user must choose, and UserInteractionComplete
 * applies that choice. EnqueueDownloads and Install then fetch archives, run the installer and
 * write AVDs under ~/.android/avd, keeping a comma-separated list of the AVD names they handled.
 * The nested helper class routes the installer's callbacks to the host's logging, download, unzip
 * and size utilities.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Ionic.Zip;
using Xamarin.Installer.AndroidSDK;
using Xamarin.Installer.Common;
using Xamarin.AndroidTools;
using Mono.Unix;
using Mono.Unix.Native;
using Microsoft.VisualStudio.Telemetry;

namespace Xamarin.Web.Installer.Installer
{
	/// <summary>
	/// Software item for the Android SDK. Its state fields are filled lazily by InitInstaller and
	/// NeedsUpdate, and several members return early or throw while selectedSdk is still null.
	/// </summary>
	public class AndroidSoftwareItem : BaseSoftwareItem
	{
		// Default repository namespace as defined in schemas's FAQ:
		// http://developer.android.com/guide/developing/tools/sdk-manifest.html#namespace
		const string DEFAULT_REPOSITORY_NS		= "http://schemas.android.com/sdk/android/repository/10";

		// Defaults for installation set. These are usually overriden in the manifest itself by e.g. build systems
		const string DEFAULT_PLATFORMS			= "15,19,21";
		const string DEFAULT_SAMPLES			= "";
		const string DEFAULT_DOWNLOAD_DOCS		= "false";

		// AVD defaults
		const string DEFAULT_AVD_PLATFORM		= "15";
		const string DEFAULT_AVD_SD_SIZE		= "512"; // MB
		/// <summary>
		/// Fallback values CreateAvd uses through GetAvdConfig when an AvdInfo leaves a setting
		/// unset; for example, a null RamSize gives hw.ramSize=512 in config.ini.
		/// </summary>
		const string DEFAULT_AVD_RAM_SIZE		= "512"; // MB
		const string DEFAULT_AVD_SKIN			= "QVGA";
		/// <summary>
		/// Used by GetAvdName when the manifest AVD has no name, giving the directory
		/// ~/.android/avd/XamarinAndroid.avd.
		/// </summary>
		const string DEFAULT_AVD_NAME			= "XamarinAndroid";
		const string DEFAULT_AVD_LCDDENSITY		= "120";
		const string DEFAULT_AVD_HEAPSIZE		= "32";
		const string DEFAULT_CPU_MODEL			= "qemu32";
		const uint DEFAULT_CPU_CORES			= 1;
		/// <summary>
		/// Key for the main SDK archive in componentToUrl, which shares the map with keys that are
		/// component names from the installer's download items.
		/// </summary>
		const string COMPONENT_MAIN_SDK_NAME		= "Android SDK";

		/// <summary>
		/// Maps tool keys to file names relative to an SDK subdirectory; it is filled once by the
		/// static constructor, and only "mksdcard" is looked up in this class.
		/// </summary>
		static readonly Dictionary <string, string> sdkComponents = new Dictionary <string, string> (StringComparer.Ordinal);

		string platforms;
		string samples;
		/// <summary>
		/// Set in Init from the manifest's DefaultABI, or X86 when that is absent. It fills AVDs
		/// that list no ABI and any platform whose ABI set comes out empty.
		/// </summary>
		AndroidSystemImageAbi defaultABI;
		AndroidSdkInstance selectedSdk;
		AndroidSDKInstaller installer;
		AndroidSDKInstaller.InstallationSet installationSet;
		/// <summary>
		/// Computed in NeedsUpdate; true when any manifest AVD lacks its directory, config.ini or
		/// userdata.img. It alone can force NeedsInstall and the AVD creation step in Install.
		/// </summary>
		bool avdImagesNeedUpdate;
		/// <summary>
		/// Rebuilt by GetDownloadsWorkItem. It maps a component name to its download item so
		/// GetArchivePath can go from name to URL to local file.
		/// </summary>
		Dictionary <string, DownloadItemUrl> componentToUrl;
		/// <summary>
		/// Set by Install from the finished work item and keyed by URL; it is null when Install
		/// skipped waiting for downloads.
		/// </summary>
		Dictionary <string, string> downloadedPaths;

		const bool FILE_SYSTEM_IS_CASE_SENSITIVE = true;

		/// <summary>
		/// ~/Library; UpdateManualInstallationEnvironmentForPlatform tests the SDK and NDK target
		/// paths against this prefix with an ordinal, case-sensitive comparison.
		/// </summary>
		static readonly string libraryDir = Path.Combine (Utilities.HomeDirectory, "Library");
		static readonly string defaultPrivateSdkTargetPath = Path.Combine (libraryDir, "Developer", "Xamarin", "android-sdk-macosx");

		/// <summary>
		/// Starts at ~/Library/Developer/.../android-sdk-macosx and is replaced in Init when the
		/// manifest gives a non-blank TargetDir.
		/// </summary>
		string privateSdkTargetPath = defaultPrivateSdkTargetPath;

		/// <summary>Prepare the SDK Component dictionary.</summary>
		static AndroidSoftwareItem ()
		{
			// Runs once before the class is first used, so sdkComponents is filled before any
			// CreateAvd looks up mksdcard.
			InitSdkComponents ();
		}

		protected override string IconBaseName {
			get { return "icon-row-android"; }
		}

		public override bool HasAdditionalInfo {
			// Agrees with GetAdditionalInfo, which also returns false when the main SDK itself
			// must be downloaded, so the details link only appears for component-level updates.
			get { return NeedsInstall && selectedSdk != null && !selectedSdk.NeedsMainSDKUpdate; }
		}

		public override string VersionShort {
			// Numeric form of the manifest Version string, parsed by GetMyVersion.
			get { return GetMyVersion ().ToString (); }
		}

		public override List <string> AllDownloadURLs {
			// Each read calls InitInstaller first, so reading this property before NeedsUpdate can
			// trigger SDK discovery.
			get { return GetAllDownloadURLs (); }
		}

		public override string ShortServerName {
			get { return "Google"; }
		}

		public bool HasAndroidSDKSelected {
			get { return selectedSdk != null; }
		}
		
		/// <summary>
		/// Must run before the other members because it sets defaultABI and the private target path
		/// that later steps rely on.
		/// </summary>
		public override void Init (UpdateInfo info)
		{
			base.Init (info);

			string defAbi = Info.DefaultABI as string;
			if (String.IsNullOrEmpty (defAbi))
				defaultABI = Constants.Android.DefaultABI;
			else {
				// The parse ignores case, so "x86" matches X86; any value that is not an enum name
				// throws here and stops the item from initialising.
				if (!Enum.TryParse (defAbi, true, out defaultABI))
					throw new InvalidOperationException (String.Format ("Unknown default AVD ABI value '{0}'", defAbi));
			}

			// Special-folder placeholders in TargetDir are expanded first; a blank result keeps
			// the default private path.
			string privateSDKPath = AndroidUtilities.ParseDirectoryWithSpecialFolderPlaceholders (Info.TargetDir as string).SafeTrim ();
			if (!String.IsNullOrEmpty (privateSDKPath))
				privateSdkTargetPath = privateSDKPath;

			// At this point no SDK is selected and no installer exists, so the documentation shows
			// the private path and both NeedMainSDK and NeedNDK are true.
			UpdateManualInstallationEnvironment ();
		}

		/// <summary>
		/// Publishes variables and conditions for the manual-installation documentation. It runs
		/// from Init and again after the user picks an SDK, so the shown target directory follows
		/// the selection.
		/// </summary>
		void UpdateManualInstallationEnvironment ()
		{
			string targetDir = selectedSdk == null ? privateSdkTargetPath : selectedSdk.Path;

			SetDocVariableValue (Constants.AndroidManualInstallationDocVariables.TargetDir, targetDir);
			// platforms stays null until InitInstaller runs, so the Init-time call shows
			// DEFAULT_PLATFORMS.
			SetDocVariableValue (Constants.AndroidManualInstallationDocVariables.Platforms, platforms ?? DEFAULT_PLATFORMS);

			NdkInfo ndk = Info.NDK;
			if (ndk != null) {
				SetDocVariableValue (Constants.AndroidManualInstallationDocVariables.NDKTargetDir, AndroidUtilities.ParseDirectoryWithSpecialFolderPlaceholders (ndk.TargetDir));
				SetDocVariableValue (Constants.AndroidManualInstallationDocVariables.NDKUrl, ndk.Url);
				// The NDK version is prefixed with "r" and suffixed with its tag; for example,
				// Version "10" with VersionTag "e" gives "r10e".
				SetDocVariableValue (Constants.AndroidManualInstallationDocVariables.NDKVersion, $"r{ndk.Version}{ndk.VersionTag}");
			}

			SetDocCondition (Constants.AndroidManualInstallationDocConditions.NeedMainSDK, selectedSdk == null || selectedSdk.NeedsMainSDKUpdate);
			// Reports the NDK as needed until the installer exists and has run discovery.
			SetDocCondition (Constants.AndroidManualInstallationDocConditions.NeedNDK, installer == null || installer.NeedsNDKUpdate);

			UpdateManualInstallationEnvironmentForPlatform (targetDir, ndk);
		}

		/// <summary>
		/// Builds the system images one platform needs, as the cross product of an ABI set and a
		/// tag set. It returns null when no AVD targets the platform, so that platform gets no
		/// system images. If the matching AVDs use an ABI or tag outside a non-empty options list,
		/// it throws.
		/// </summary>
		List <SystemImageSpec> CreateSystemImageSet (string platform, List <AvdInfo> avds, AndroidSystemImageOptions asio)
		{
			if (asio == null)
				throw new ArgumentNullException (nameof (asio));

			List <AndroidSystemImageAbi> systemABIs = null;
			List <string> systemTags = null;

			// Matches each AVD's BasePlatform against the platform string without regard to case;
			// an AVD for "21" only counts toward platform "21".
			List <AvdInfo> platformAvdList = avds?.Where (avd => String.Compare (avd.BasePlatform, platform, StringComparison.OrdinalIgnoreCase) == 0).ToList ();
			if (platformAvdList == null || platformAvdList.Count == 0) {
				Log.Warning ("No AVD defined for platform '{0}'", platform);
				return null;
			}

			// With DownloadAllABIs, the options list is taken as is; otherwise the set is the
			// deduplicated union of ABIs used by this platform's AVDs.
			if (asio.DownloadAllABIs || avds == null || avds.Count == 0) {
				if (asio.ABIs != null)
					systemABIs = new List <AndroidSystemImageAbi> (asio.ABIs);
			} else {
				var avdABIs = new List <AndroidSystemImageAbi> ();
				foreach (AvdInfo avd in platformAvdList) {
					if (avd == null || avd.ABIs == null || avd.ABIs.Count == 0)
						continue;

					avdABIs.AddRange (avd.ABIs.Where (abi => !avdABIs.Contains (abi)));
				}

				// Keeps every ABI an AVD uses inside the manifest's ABI list. For example, with
				// options {X86} and an AVD asking for X86_64, it throws.
				if (asio.ABIs != null && asio.ABIs.Count > 0 && avdABIs.Any (abi => !asio.ABIs.Contains (abi)))
					throw new InvalidOperationException ("One of the AVD definitions uses ABI that not in set listed in the 'SystemImageABIs' element");

				systemABIs = avdABIs;
			}

			if (systemABIs == null)
				systemABIs = new List <AndroidSystemImageAbi> ();

			// Ensures each platform that has an AVD gets at least one image.
			if (systemABIs.Count == 0)
				systemABIs.Add (defaultABI);

			if (asio.DownloadAllTags || avds == null || avds.Count == 0) {
				if (asio.Tags != null)
					systemTags = new List <string> (asio.Tags);
			} else {
				var avdTags = new List <string> ();
				foreach (AvdInfo avd in platformAvdList) {
					if (avd == null || avd.Tags == null || avd.Tags.Count == 0)
						continue;

					// Tags are deduplicated without regard to case, so "google_apis" and
					// "Google_APIs" count once.
					avdTags.AddRange (avd.Tags.Where (tag => !avdTags.Contains (tag, StringComparer.OrdinalIgnoreCase)));
				}

				if (asio.Tags != null && asio.Tags.Count > 0 && avdTags.Any (tag => !asio.Tags.Contains (tag, StringComparer.OrdinalIgnoreCase)))
					throw new InvalidOperationException ("One of the AVD definitions uses system image kind that not in set listed in the 'SystemImageKinds' element");

				systemTags = avdTags;
			}

			if (systemTags == null)
				systemTags = new List <string> ();

			// Falls back to the "default" tag, which GetAvdUserDataImagePath also uses as its
			// directory name for empty tags.
			if (systemTags.Count == 0)
				systemTags.Add (Constants.Android.DefaultTag);

			var ret = new List<SystemImageSpec> ();
			// Produces one spec per pair; for example, ABIs {X86, X86_64} with tags {default,
			// google_apis} give four specs.
			foreach (AndroidSystemImageAbi abi in systemABIs) {
				foreach (string tag in systemTags) {
					ret.Add (new SystemImageSpec {
						ABI = abi,
						Tag = tag,
					});
				}
			}

			return ret;
		}

		/// <summary>
		/// Used when the manifest has no SystemImageOptions. Because both download-all flags are
		/// false, CreateSystemImageSet takes ABIs and tags from the AVDs and checks them against
		/// {X86} and {google_apis}; an AVD that needs X86_64 therefore throws.
		/// </summary>
		AndroidSystemImageOptions GetDefaultSystemImageOptions ()
		{
			var ret = new AndroidSystemImageOptions {
				DownloadAllABIs = false,
				DownloadAllTags = false,
				ABIs = new List<AndroidSystemImageAbi> {
					AndroidSystemImageAbi.X86,
				},
				Tags = new List <string> {
					"google_apis"
				}
			};

			Log.Info ("Using default system image options:");
			Log.Info ("Download all ABIs: {0}; Download all tags: {1}", ret.DownloadAllABIs, ret.DownloadAllTags);
			Log.Info ("ABIs: {0}", String.Join (", ", ret.ABIs.Select (abi => abi.ToString ()).ToList ()));
			Log.Info ("Tags: {0}", String.Join (", ", ret.Tags));

			return ret;
		}
		
		/// <summary>
		/// Lazy, repeatable setup. Each part is guarded by a null check, so calls from NeedsUpdate
		/// and GetAllDownloadURLs reuse the same installer, and discovery runs only when the
		/// installation set is first built.
		/// </summary>
		void InitInstaller ()
		{
			// An empty manifest value is stored as an empty string rather than null, so later
			// calls skip this block.
			if (samples == null) {
				samples = Info.Samples as string;
				
				if (String.IsNullOrEmpty (samples)) {
					Log.Info ("Using default samples: {0}", DEFAULT_SAMPLES);
					samples = DEFAULT_SAMPLES;
				}
			}
				
			if (platforms == null) {
				platforms = Info.Platforms as string;
				
				if (String.IsNullOrEmpty (platforms)) {
					Log.Info ("Using default platforms: {0}", DEFAULT_PLATFORMS);
					platforms = DEFAULT_PLATFORMS;
				}
			}
				
			// A test manifest URL replaces the installer's manifest address only when the host's
			// test flag is set; otherwise that property stays null.
			if (installer == null) {
				// Use a test XML manifest, if requested
				string testManifest = null;
				if (Utilities.UseTestXamarinAndroidSDKManifest) {
					testManifest = String.IsNullOrEmpty (Utilities.TestXamarinAndroidSDKManifestURL) ? @"http://downloads.example/Installer/android-sdk.xml" : Utilities.TestXamarinAndroidSDKManifestURL;
				}

				installer = new AndroidSDKInstaller (new SDKInstallerHelpers (this) { IsCaseSensitiveFileSystem = FILE_SYSTEM_IS_CASE_SENSITIVE }, true) {
					XamarinManifestURL = String.IsNullOrEmpty (testManifest) ? null : new Uri (testManifest),
				};
			}

			// Once the set exists, the manifest is not read again, and later calls leave discovery
			// and the platform list as they were.
			if (installationSet != null)
				return;

			AndroidSystemImageOptions systemImageOptions = Info.SystemImageOptions ?? GetDefaultSystemImageOptions ();
			NdkInfo ndk = Info.NDK;
			// Discovery must finish before NeedsUpdate reads DiscoveredSdkInstances. It receives
			// the manifest SDK version and the NDK target directory.
			installer.Discover (Info.Version as string, null, ndk?.TargetDir, true);

			List<AvdInfo> avds = Info.AVDs;
			installationSet = new AndroidSDKInstaller.InstallationSet {
				Platforms = platforms.Split (',').Where (p => !String.IsNullOrEmpty (p.SafeTrim ())).Select (p => {
					return new AndroidSDKInstaller.InstallationSetPlatform {
						ApiLevel = p,
						SystemImages = CreateSystemImageSet (p, avds, systemImageOptions),
					};
				}).ToList (),
			};
		}
		
		/// <summary>
		/// Resets the detection flags, then chooses the SDK instance to work on and decides whether
		/// anything must be installed. A single instance is used directly. With several, a
		/// pre-selected one wins and the user is asked; otherwise the IsDefault instance is chosen,
		/// and the user is asked only if any instance needs an update.
		/// </summary>
		public override bool NeedsUpdate () 
		{
			Log.Info ("Checking if Android SDK needs to be updated/installed");
			
			IsInstalled = false;
			NeedsInstall = true;
			InstalledVersion = null;
			
			InitInstaller ();
			
			List <AndroidSdkInstance> discoveredSdks = installer.DiscoveredSdkInstances;
			// Manifests without ABI elements get defaultABI here. Without it, the ABI×tag loops in
			// AvdNeedsUpdate and CreateAvd would run zero times for such an AVD.
			foreach (AvdInfo avd in Info.AVDs ?? new List <AvdInfo> ()) {
				// Old-style manifests didn't define the ABI element for the AVD definition
				if (avd != null && (avd.ABIs == null || avd.ABIs.Count == 0))
				    avd.ABIs = new List <AndroidSystemImageAbi> { defaultABI };
			}
			
			// Runs after the ABI backfill above, so every AVD is checked with at least one ABI.
			avdImagesNeedUpdate = AvdImagesNeedUpdate ();
			
			switch (discoveredSdks?.Count ?? 0) {
				case 0:
					throw new InvalidOperationException ("No Android SDK detected. This should not happen.");
					
				case 1:
					selectedSdk = discoveredSdks [0];
					break;
					
				default:
					if (discoveredSdks.Any (item => item.Selected)) {
				       selectedSdk = discoveredSdks.First (item => item.Selected);
				       UserInteractionRequired = true;
					} else {
						// First throws if no discovered instance is marked IsDefault.
						selectedSdk = discoveredSdks.First (item => item.IsDefault);
						foreach (AndroidSdkInstance sdk in discoveredSdks) {
							if (!installer.InstanceNeedsUpdate (sdk, installationSet))
								continue;

							UserInteractionRequired = true;
							break;
						}
					}
					break;
			}
			
			NeedsInstall = installer.InstanceNeedsUpdate (selectedSdk, installationSet);
			// A current SDK still needs installing when the NDK is outdated or any manifest AVD is
			// missing on disk.
			NeedsInstall |= installer.NeedsNDKUpdate || avdImagesNeedUpdate;
			if (NeedsInstall)
				Log.Info ("Android SDK needs to be updated/installed");
			
			UserInteractionRequired = UserInteractionRequired || NeedsInstall;
			// An instance whose version major is 0 counts as not installed.
			IsInstalled = selectedSdk.Version.Major > 0;
			
			return NeedsInstall;
		}

		/// <summary>
		/// Turns the manifest Version into a Version. A leading 'r' is stripped and the rest must
		/// be a plain unsigned integer; for example, "r24" yields major 24, while "24.4.1" or an
		/// empty value yields 0.0.0.0.
		/// </summary>
		Version GetMyVersion ()
		{
			string versionString = Info.Version as string;
			Version ret = null;
			
			if (!String.IsNullOrEmpty (versionString)) {
				if (versionString [0] == 'r') // tools r18 are the first one to start with an 'r'
					versionString = versionString.Substring (1);

				uint major;
				if (UInt32.TryParse (versionString, out major))
					ret = new Version ((int) major, 0).CloneFillWithZeros ();
			}

			if (ret == null)
				ret = new Version (0, 0, 0, 0);
			
			return ret;
		}
		
		/// <summary>
		/// Queues the SDK-choice dialog only when NeedsUpdate flagged it. The dialog state carries
		/// the installer, the installation set and the discovered instances, and comes back through
		/// UserInteractionComplete.
		/// </summary>
		public override void ScheduleUserInteractions ()
		{
			if (!UserInteractionRequired)
				return;

			Log.Info ("Asking user to select the Android SDK to update");
			AndroidSelectSdkInteraction interaction = new AndroidSelectSdkInteraction (this, installer, installationSet) {
				Proceed        = false,
				InteractionId  = 1,
				AvailableSdks  = installer.DiscoveredSdkInstances,
				MainSDKVersion = Info.Version as string,
			};

			InstallationState.Instance.UserInteractions.Add (interaction);
		}
		
		/// <summary>
		/// Applies the user's SDK choice. Declining aborts quietly. Otherwise it takes the instance
		/// marked Selected, or, when the user chose the default location, the official instance.
		/// With neither, it aborts and throws. It then recomputes NeedsInstall against the chosen
		/// instance.
		/// </summary>
		public override void UserInteractionComplete (IUserInteractionState state)
		{
			AndroidSelectSdkInteraction interaction = state as AndroidSelectSdkInteraction;
			if (interaction == null)
				return;
			
			if (!interaction.Proceed) {
				Log.Warning ("User chose no SDK to use in installation.");
				interaction.AbortInstallation = true;
				return;
			}
			
			// Cleared so that an earlier pick cannot survive when the dialog returns no selection.
			selectedSdk = null;
			if (interaction.AvailableSdks != null && interaction.AvailableSdks.Count > 0) {
				selectedSdk = interaction.AvailableSdks.FirstOrDefault (instance => instance != null && instance.Selected);
				if (selectedSdk == null && interaction.UseDefaultSdkLocation)
					selectedSdk = interaction.AvailableSdks.FirstOrDefault (instance => instance != null && instance.IsOfficial);
			}
			
			if (selectedSdk == null) {
				interaction.AbortInstallation = true;
				throw new InstallException ("No Android SDK location selected for installation.");
			}

			Log.Info ("User chose to update Android SDK at: {0}", selectedSdk.Path);
			// Refreshes the documentation variables so they point at the chosen SDK path.
			UpdateManualInstallationEnvironment ();
			// The main SDK archive URL must be absolute, or the Uri constructor throws.
			if (selectedSdk.NeedsMainSDKUpdate) {
				installationSet.MainSdkUrl = new Uri (Info.Url as string, UriKind.Absolute);
			}

			if (!installer.NeedsNDKUpdate && !installer.InstanceNeedsUpdate (selectedSdk, installationSet) && !avdImagesNeedUpdate) {
				DetectionResult = SoftwareItemDetectionResult.Present;
				NeedsInstall = false;
			} else {
				DetectionResult = SoftwareItemDetectionResult.Present;
				NeedsInstall = true;
			}

			interaction.AbortInstallation = false;
		}
		
		/// <summary>
		/// Builds the download job: the main SDK archive when needed, then every incomplete
		/// component that has a URL, all aimed at the drive holding the selected SDK.
		/// componentToUrl records each name before duplicate URLs are collapsed, and GetArchivePath
		/// compares only by URL, so names whose entry was dropped still resolve.
		/// </summary>
		DownloadServiceWorkItem GetDownloadsWorkItem ()
		{
			string drive = Utilities.GetDriveForPath (selectedSdk.Path);
			var urls = new List <DownloadItemUrl> ();
			componentToUrl = new Dictionary <string, DownloadItemUrl> (StringComparer.Ordinal);

			if (selectedSdk.NeedsMainSDKUpdate) {
				string mainSdkUrl = Info == null ? null : Info.Url;
				if (!String.IsNullOrEmpty (mainSdkUrl)) {
					var mainSdk = new DownloadItemUrl {
						Url = mainSdkUrl,
						DestinationDrive = drive
					};
					urls.Add (mainSdk);
					componentToUrl [COMPONENT_MAIN_SDK_NAME] = mainSdk;
				}
			}
			
			IList <AndroidDownloadItem> components = installer.GetDownloadItems (selectedSdk, installationSet);
			if (components != null && components.Count > 0) {
				Log.Info ("{0} Android SDK components need to be downloaded.", components.Count);
				foreach (AndroidDownloadItem component in components) {
					// Components the installer reports as already complete are not downloaded
					// again.
					if (component.IsComponentInstallationComplete)
						continue;

					// A component without a URL is logged and skipped rather than failing the
					// whole job.
					if (component.Url == null) {
						Log.Error ("Android SDK component {0} is missing archive URL", component.Name);
						continue;
					}

					Log.Debug ("Enqueueing Android SDK component: {0} (\"{1}\")", component.Name, component.Description);
					var componentUrl = new DownloadItemUrl {
						Url = component.Url.ToString (),
						DestinationDrive = drive,
					};
					componentToUrl [component.Name] = componentUrl;
					urls.Add (componentUrl);
				}
			}

			// Keeps the first item per URL, so two components that share an archive download it
			// once.
			urls = urls.DistinctBy (item => item.Url).ToList ();
			return new DownloadServiceWorkItem {
				Urls = urls
			};
		}
		
		/// <summary>
		/// Stores the job in DownloadItem; Install later waits on and validates that same job.
		/// </summary>
		public override void EnqueueDownloads ()
		{
			if (selectedSdk == null) {
				Log.Error ("No selected SDK, cannot enqueue downloads");
				return;
			}
			
			DownloadItem = GetDownloadsWorkItem ();
			EnqueueDownloadItem (DownloadItem);
		}
		
		/// <summary>
		/// Leaves DownloadSize unchanged when no SDK has been selected yet.
		/// </summary>
		public override void CalculateDownloadSize ()
		{
			if (selectedSdk == null)
				return;
			
			DownloadSize = selectedSdk.GetDownloadSize (installer, installationSet, false);
		}

		/// <summary>
		/// A license is shown only when the main SDK itself will be installed. The installer's
		/// plain-text license is preferred, and the RTF license from resources is the fallback.
		/// </summary>
		protected override string GetLicense ()
		{
			if (!NeedsInstall || (selectedSdk != null && !selectedSdk.NeedsMainSDKUpdate))
				return null;

			string license = installer.GetLicense ("android-sdk-license");
			if (!String.IsNullOrEmpty (license)) {
				LicenseIsRtf = false;
				return license;
			}

			LicenseIsRtf = true;
			return Utilities.GetLicenseFromResources (Info.GenericName, false);
		}

		/// <summary>
		/// Puts a line break between entries but none before the first.
		/// </summary>
		static void Append (StringBuilder sb, string s)
		{
			if (sb.Length > 0)
				sb.AppendLine ();

			sb.Append (s);
		}
		
		/// <summary>
		/// Lists one localized line per category of pending work for the selected SDK. It returns
		/// false when the main SDK must be downloaded, when nothing is pending, or when no SDK is
		/// selected.
		/// </summary>
		public override bool GetAdditionalInfo (out string linkTitle, out string title, out string detail)
		{			
			linkTitle = title = detail = null;
			if (selectedSdk == null)
				return false;
			
			if (selectedSdk.NeedsMainSDKUpdate)
				return false;
			
			var sb = new StringBuilder ();
			if (installer.HasDocUpdates (selectedSdk, installationSet)) {
				Append (sb, Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_DownloadDocs);
			}
			
			if (installer.HasSampleUpdates (selectedSdk, installationSet)) {
				Append (sb, Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_DownloadSamples);
			}

			if (installer.HasPlatformUpdates (selectedSdk, installationSet)) {
				Append (sb, Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_DownloadAPIs);
			}

			if (installer.HasPlatformToolUpdates (selectedSdk, installationSet)) {
				Append (sb, Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_DownloadPlatformTools);
			}

			if (installer.HasToolUpdates (selectedSdk, installationSet)) {
				Append (sb, Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_DownloadTools);
			}

			if (installer.HasBuildToolUpdates (selectedSdk, installationSet)) {
				Append (sb, Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_DownloadBuildTools);
			}

			if (installer.HasAddonUpdates (selectedSdk, installationSet)) {
				Append (sb, Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_DownloadAddons);
			}
			
			if (avdImagesNeedUpdate) {
				Append (sb, Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_UpdateAVDS);
			}

			if (installer.NeedsNDKUpdate) {
				Append (sb, Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_DownloadNDK);
			}

			if (sb.Length == 0) {
				linkTitle = title = detail = null;
				return false;
			}

			linkTitle = Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_LinkTitle;
			title = Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_Title;
			detail = sb.ToString ();
			return true;
		}

		/// <summary>
		/// Two-step lookup from component name to download item through componentToUrl, then from
		/// URL to local archive path through downloadedPaths. Any missing map, key or empty value
		/// returns null.
		/// </summary>
		string GetArchivePath (string key, Dictionary <string, string> downloadedPaths)
		{
			if (string.IsNullOrEmpty (key) || downloadedPaths == null || downloadedPaths.Count == 0 || componentToUrl == null || componentToUrl.Count == 0)
				return null;

			if (!componentToUrl.TryGetValue (key, out var download) || string.IsNullOrEmpty (download.Url))
				return null;

			if (!downloadedPaths.TryGetValue (download.Url, out var archivePath) || string.IsNullOrEmpty (archivePath))
				return null;

			return archivePath;
		}

		/// <summary>
		/// Called by the installer through SDKInstallerHelpers to find an archive it needs. It
		/// returns an empty string when nothing was downloaded in this run.
		/// </summary>
		string GetPathForNamedDownload (string name)
		{
			if (name == null || downloadedPaths == null || downloadedPaths.Count == 0)
				return String.Empty;

			return GetArchivePath (name, downloadedPaths).SafeTrim ();
		}

		/// <summary>
		/// Forwards installer progress messages to this item's status line.
		/// </summary>
		void InstallerInstallationProgress (object sender, Xamarin.Installer.AndroidSDK.InstallationProgressEventArgs args)
		{
			UpdateStatus (args.Message);
		}

		/// <summary>
		/// Waits for downloads when there are any, runs the installer on the selected SDK, makes it
		/// the preferred SDK path, creates AVDs if needed and raises the post-install event with
		/// the path. Failures are reported as a failed status and surface as InstallException.
		/// </summary>
		public override bool Install (uint tryNumber)
		{
			if (selectedSdk == null)
				throw new InstallException ("No selected Android SDK, cannot proceed with installation.");
			
			IList <AndroidDownloadItem> components = installer.GetDownloadItems (selectedSdk, installationSet);
			// Downloads are awaited when the installer reports any items or the main SDK is
			// needed; otherwise downloadedPaths stays null and archive lookups return empty.
			bool hasComponentDownloads = components != null && components.Count > 0;

			DownloadServiceWorkItem dsi = null;
			if (hasComponentDownloads || selectedSdk.NeedsMainSDKUpdate) {
				WaitForDownloadToFinish (tryNumber);
				dsi = ValidateDownloadItem ();
				downloadedPaths = dsi.DownloadedFilePaths;
			} else {
				downloadedPaths = null;
			}
				
			try {
				Log.Info ("Installing Android SDK and components.");
				UpdateStatus (Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.Status_Installing);
				OnInstallationStart ();

				KillAndroidProcesses (selectedSdk.Path);
				// Subscribed just before installing and removed in the finally block, so a retry
				// does not attach a second handler.
				installer.InstallationProgress += InstallerInstallationProgress;
				installer.Install (selectedSdk, installationSet);
				Log.Info ("Resetting IDE's Android SDK location to '{0}'", selectedSdk.Path);
				// Set before AVD creation, so the preferred path is kept even if AVD creation then
				// fails.
				AndroidSdk.SetPreferredAndroidSdkPath (selectedSdk.Path);
				// AVD errors other than InstallException are wrapped in the localized AVD-failure
				// message, and the status line is cleared in either case.
				if (avdImagesNeedUpdate) {
					try {
						CreateAvds (selectedSdk.Path);
					} catch (InstallException) {
						throw;
					} catch (Exception ex) {
						throw new InstallException (Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AVDCreationFailed, ex);
					} finally {
						UpdateStatus ("");
					}
				} else
					Log.Debug ("No AVDs need to be created for this SDK");

				if (!String.IsNullOrEmpty (selectedSdk.Path)) {
					// The post-install state carries the SDK path as a dynamic SdkInstallationPath
					// member.
					dynamic state = new SoftwareItemState ();
					state.SdkInstallationPath = selectedSdk.Path;
					OnPostInstall (new SoftwareItemPostInstallEventArgs { State = state });
				}

				return true;
			} catch (InstallException) {
				Utilities.LogStatus (Xamarin.Web.Installer.Reporting.InstallationStatus.Failed, Xamarin.Web.Installer.Reporting.InstallationFailureCause.Other, null, true);
				throw;
			} catch (Exception ex) {
				Utilities.LogStatus (Xamarin.Web.Installer.Reporting.InstallationStatus.Failed, Xamarin.Web.Installer.Reporting.InstallationFailureCause.Other, null, true);
				throw new InstallException (Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AndroidInstallFailed, ex);
			} finally {
				OnInstallationEnd ();
				installer.InstallationProgress -= InstallerInstallationProgress;
			}
		}
		
		/// <summary>
		/// True when any manifest AVD is missing; a null or empty AVD list gives false.
		/// </summary>
		bool AvdImagesNeedUpdate ()
		{
			List<AvdInfo> avds = Info.AVDs;
			if (avds == null || avds.Count == 0)
				return false;
			
			var ret = false;
			// Uses |= instead of stopping early, so every AVD is checked and logged.
			foreach (AvdInfo avd in avds)
				ret |= AvdNeedsUpdate (avd);
				
			return ret;
		}
		
		/// <summary>
		/// Checks each ABI×tag pair of one AVD; an AVD with no tags yields false.
		/// </summary>
		bool AvdNeedsUpdate (AvdInfo info)
		{
			var ret = false;

			foreach (AndroidSystemImageAbi abi in info.ABIs) {
				foreach (string tagId in info.Tags) {
					ret |= AvdNeedsUpdate (info, tagId, abi);
				}
			}

			return ret;
		}

		/// <summary>
		/// Resolves the AVD's directory under ~/.android/avd and reports it as needing creation
		/// when AvdExists fails.
		/// </summary>
		bool AvdNeedsUpdate (AvdInfo info, string tagId, AndroidSystemImageAbi abi)
		{
			string avdBasePath, avdRealPath, relativeImagePath;
			string avdName = GetAvdName (info, abi, tagId);
			GetAvdPaths (info, avdName, out avdBasePath, out avdRealPath, out relativeImagePath);

			Log.Debug ("AVD paths: base: {0}; AVD: {1}", avdBasePath, avdRealPath);
			if (String.IsNullOrEmpty (avdRealPath))
				return false;

			var ret = false;
			if (!AvdExists (avdRealPath)) {
				Log.Info ("AVD '{0}' needs to be created.", info.Name);
				ret = true;
			}
			
			return ret;
		}
		
		/// <summary>
		/// Creates every manifest AVD under the SDK at basePath, seeding avdList from the saved
		/// list so names accumulate across runs. A failure in one AVD is logged and the loop moves
		/// on, so Install is not stopped by it.
		/// </summary>
		void CreateAvds (string basePath)
		{
			Log.Debug ("Creating AVDs");
			List <AvdInfo> avds = Info.AVDs;
			if (avds == null || avds.Count == 0) {
				Log.Info ("No AVD configurations found in the manifest. Skipping AVD creation.");
				return;
			}
			
			var avdList = new List <string> ();
			string ourAvdList = GetOurAvdList ();
			if (!String.IsNullOrEmpty (ourAvdList)) {
				// Splits on commas and drops blank entries; for example, "A, ,B" becomes
				// ["A","B"].
				string[] avdNames = ourAvdList.Split (new char[] {','});
				if (avdNames != null && avdNames.Length > 0)
					foreach (string avd in avdNames) {
						string avdName = avd.Trim ();
						if (String.IsNullOrEmpty (avdName))
							continue;
						avdList.Add (avdName);
					}
			}
			
			foreach (AvdInfo avdInfo in avds) {
				if (avdInfo == null)
					continue;
				
				Exception createEx = null;
				UpdateStatus (Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.Status_CreatingAVD, avdInfo.Name);
				try {
					CreateAvd (basePath, avdInfo, avdList);
				} catch (InstallException ex) {
					// Logs the inner exception when there is one, since CreateAvd wraps I/O errors
					// in InstallException.
					if (ex.InnerException != null)
						createEx = ex.InnerException;
					else
						createEx = ex;
					Log.Error ("Could not create AVD '{0}'. {1}", avdInfo.Name, ex.Message);
				} catch (Exception ex) {
					createEx = ex;
				}
				
				if (createEx != null)
					Log.Exception ("Creation of AVD '{0}' failed with exception,", createEx, avdInfo.Name);
			}
		}

		/// <summary>
		/// Turns a manifest value into config.ini text. Null or empty text gives the default, and
		/// booleans become "yes" or "no"; for example, true gives "yes" and a null RamSize with
		/// default "512" gives "512".
		/// </summary>
		static string GetAvdConfig <T> (T o, string defaultValue = null)
		{
			if (o == null)
				return defaultValue;

			// Also covers bool? with a value, since boxing a non-null bool? yields a plain bool.
			if (typeof(T) == typeof(bool) || typeof(T) == typeof(bool?)) {
				bool b = (bool)(object)o;
				return b ? "yes" : "no";
			}

			string s = o.ToString ();
			return String.IsNullOrEmpty (s) ? defaultValue : s;
		}

		/// <summary>
		/// Derives the AVD paths from the name; for example, "My_Phone" gives base ~/.android/avd,
		/// directory ~/.android/avd/My_Phone.avd and relative path avd/My_Phone.avd. A null info
		/// yields three nulls.
		/// </summary>
		static void GetAvdPaths (AvdInfo info, string avdName, out string avdBasePath, out string avdPath, out string relativeImagePath)
		{
			if (info == null) {
				avdBasePath = null;
				avdPath = null;
				relativeImagePath = null;
				return;
			}
				
			avdBasePath = Path.Combine (Utilities.HomeDirectory, ".android", "avd");
			string avdDirName = $"{avdName}.avd";

			relativeImagePath = Path.Combine ("avd", avdDirName);
			avdPath = Path.Combine (avdBasePath, avdDirName);
		}
		
		/// <summary>
		/// An AVD counts as present only when its directory holds both config.ini and userdata.img;
		/// a partly written AVD is treated as missing.
		/// </summary>
		static bool AvdExists (string avdPath)
		{
			Log.Debug ("Checking whether AVD exists at {0}", avdPath);
			
			if (String.IsNullOrEmpty (avdPath)) {
				Log.Debug ("AVD path is empty");
				return false;
			}
			
			if (!Directory.Exists (avdPath)) {
				Log.Debug ("AVD directory does not exist");
				return false;
			}
				
			string filePath = Path.Combine (avdPath, "config.ini");
			if (!File.Exists (filePath)) {
				Log.Debug ("AVD configuration not found at {0}", filePath);
				return false;
			}
			
			filePath = Path.Combine (avdPath, "userdata.img");
			if (!File.Exists (filePath)) {
				Log.Debug ("AVD user data not found at {0}", filePath);
				return false;
			}
			
			Log.Debug ("AVD found at {0}", avdPath);
			return true;
		}

		/// <summary>
		/// Maps the ABI to the emulator's arch and ABI names, then looks for userdata.img in three
		/// SDK layouts in turn. The third path is returned even if the file is absent, and the
		/// caller checks it. relativeImageDirectory is set to match whichever layout was chosen.
		/// </summary>
		static string GetAvdUserDataImagePath (string basePath, string target, string platformPath, AndroidSystemImageAbi abi, string tagId, out string relativeImageDirectory, out string abiName, out string abiType)
		{
			tagId = String.IsNullOrEmpty (tagId) ? Constants.Android.DefaultTag : tagId;
			switch (abi) {
				case AndroidSystemImageAbi.X86:
					abiName = "x86";
					abiType = "x86";
					break;

				case AndroidSystemImageAbi.X86_64:
					abiName = "x86_64";
					abiType = "x86_64";
					break;

				case AndroidSystemImageAbi.ARM64_8A:
					abiName = "arm64";
					abiType = "arm64-v8a";
					break;

				// Every other ABI is mapped to arm / armeabi-v7a.
				default:
				    abiName = "arm";
				    abiType = "armeabi-v7a";
				    break;
			}

			// Newest layout first; for example, X86, target "android-21" and an empty tag give
			// system-images/android-21/default/x86/ with a trailing separator.
			relativeImageDirectory = Path.Combine ("system-images", target, tagId, abiType) + Path.DirectorySeparatorChar; // Seems to be required
			string imagePath = Path.Combine (basePath, relativeImageDirectory, "userdata.img");
			if (File.Exists (imagePath))
				return imagePath;

			// Layout without a tag directory, such as system-images/android-21/x86.
			relativeImageDirectory = Path.Combine ("system-images", target, abiType);
			imagePath = Path.Combine (basePath, relativeImageDirectory, "userdata.img");
			if (File.Exists (imagePath))
				return imagePath;

			// Oldest layout, with images inside the platform directory.
			relativeImageDirectory = Path.Combine ("platforms", target, "images");
			return Path.Combine (basePath, relativeImageDirectory, "userdata.img");
		}
		
		/// <summary>
		/// Creates one AVD for each ABI×tag pair the manifest lists.
		/// </summary>
		void CreateAvd (string basePath, AvdInfo info, List<string> avdList)
		{
			foreach (AndroidSystemImageAbi abi in info.ABIs) {
				foreach (string tag in info.Tags) {
					CreateAvd (basePath, info, avdList, tag, abi);
				}
			}
		}

		string GetAvdName (AvdInfo info, AndroidSystemImageAbi abi, string tagId)
		{
			// The name comes from info.Name, or DEFAULT_AVD_NAME when that is empty, with spaces and
			// tabs turned into underscores; for example, "My Phone" gives "My_Phone". An AVD listing
			// several ABIs or tags gets one name per pair, such as "My_Phone_default_x86".
			string pair = info.ABIs.Count > 1 || info.Tags.Count > 1 ? $"_{tagId}_{abi.ToString ().ToLowerInvariant ()}" : String.Empty;
			return $"{GetAvdConfig (info.Name, DEFAULT_AVD_NAME)}{pair}".Replace (' ', '_').Replace ('\t', '_');
		}
		
		/// <summary>
		/// Writes one AVD: Name.ini beside the .avd directory, config.ini, a copy of the system
		/// image's userdata.img and an SD card image made by mksdcard. Each written file is handed
		/// to the current user, and any step's failure surfaces as InstallException. An existing
		/// AVD is left untouched, but its name is still recorded.
		/// </summary>
		void CreateAvd (string basePath, AvdInfo info, List<string> avdList, string tagId, AndroidSystemImageAbi abi)
		{
			string avdName = GetAvdName (info, abi, tagId);
			string basePlatform = info.BasePlatform;
			// An empty BasePlatform falls back to "15", giving target android-15.
			string buildTarget = "android-" + GetAvdConfig (basePlatform, DEFAULT_AVD_PLATFORM);
			// The size, 512 when unset, gets an "M" suffix; for example, 512 gives "512M", the form
			// passed to mksdcard and written as sdcard.size.
			string sdcardSize = GetAvdConfig (info.SdCardSize, DEFAULT_AVD_SD_SIZE) + "M";
			string ramSize = GetAvdConfig (info.RamSize, DEFAULT_AVD_RAM_SIZE);
			string skinName = GetAvdConfig (info.SkinName, DEFAULT_AVD_SKIN);
			string platformDir = Path.Combine (basePath, "platforms", buildTarget);
			
			Log.Debug ("Creating AVD {0}", avdName);
			// The platform must already be installed, for example <sdk>/platforms/android-21, or
			// no files are written.
			if (!Directory.Exists (platformDir)) {
				throw new InstallException (String.Format ("Android platform directory '{0}' not found", platformDir));
			}

			string avdBasePath, avdRealPath, relativeImagePath;
			GetAvdPaths (info, avdName, out avdBasePath, out avdRealPath, out relativeImagePath);
			
			if (AvdExists (avdRealPath)) {
				Log.Debug ("AVD {0} at {1} already exists", avdName, avdRealPath);
			} else {
				// The copy source must exist before anything is written for this AVD.
				string imgSourcePath = GetAvdUserDataImagePath (basePath, buildTarget, platformDir, abi, tagId, out string imageDir, out string abiName, out string abiType);
				if (!File.Exists (imgSourcePath))
					throw new InstallException (String.Format ("User data image file for AVD does not exist in '{0}'", imgSourcePath));
				
				try {
					// Created directories are handed to the current user through
					// SetFileSystemEntryOwner.
					if (!Directory.Exists (avdRealPath)) {
						Directory.CreateDirectory (avdRealPath);
						Utilities.SetFileSystemEntryOwner (avdRealPath, Utilities.UserName);
					}
				} catch (Exception ex) {
					throw new InstallException (String.Format ("Failed to create AVD directory '{0}'", avdRealPath), ex);
				}
				
				// Name.ini sits in ~/.android/avd next to the .avd directory. It holds the
				// absolute path, the path relative to ~/.android and the target.
				string fileName = Path.Combine (avdBasePath, avdName + ".ini");

				// No byte-order mark is written, matching the avd.ini.encoding=UTF-8 line each
				// file starts with.
				var utf8_no_bom = new UTF8Encoding (encoderShouldEmitUTF8Identifier: false);
				string tagDisplay = null;
				Log.Debug ("Generating AVD configuration file {0}", fileName);
				try {
					using (var sw = new StreamWriter (fileName, append: false, encoding: utf8_no_bom)) {
						sw.WriteLine ("avd.ini.encoding=UTF-8");
						sw.WriteLine ("path={0}", avdRealPath);
						sw.WriteLine ("path.rel={0}", relativeImagePath);

						// A source.properties file in the image directory is read for vendor and
						// tag display names. If the file is missing, the plain android-N target
						// stays.
						string systemImageSourcePropertiesPath = Path.Combine (basePath, imageDir, "source.properties");
						string target = buildTarget;
						if (File.Exists (systemImageSourcePropertiesPath)) {
							// Looks like an addon. Use the full image target
							var properties = new Kajabity.Tools.Java.JavaProperties ();
							string addonVendor = null;
							string imageTagDisplay = null;
							try {
								using (var fs = File.OpenRead (systemImageSourcePropertiesPath)) {
									properties.Load (fs);
								}
								addonVendor = properties.GetProperty ("Addon.VendorDisplay", null).SafeTrim ();
								imageTagDisplay = properties.GetProperty ("SystemImage.TagDisplay", "default");

							} catch (Exception ex) {
								Log.Warning ("Failed to read {0}, assuming system image is not an addon. {1}", systemImageSourcePropertiesPath, ex.Message);
							}
							tagDisplay = imageTagDisplay;

							// An add-on vendor turns the target into vendor:tag:platform, for
							// example "Vendor:Tag:21". A read failure leaves addonVendor null, so
							// the plain target stays.
							if (!String.IsNullOrEmpty (addonVendor)) {
								Log.Debug ("System image in {0} appears to be an add-on. Using three-elemment target", Path.GetDirectoryName (systemImageSourcePropertiesPath));
								target = $"{addonVendor}:{imageTagDisplay}:{basePlatform}";
							}
						}
						sw.WriteLine ("target={0}", target);

					}
					Utilities.SetFileSystemEntryOwner (fileName, Utilities.UserName);
				} catch (Exception ex) {
					throw new InstallException (String.Format ("Failure to write AVD ini file '{0}'", fileName), ex);
				}

				// config.ini goes inside the .avd directory; AvdExists later looks for it there.
				fileName = Path.Combine (avdRealPath, "config.ini");
				Log.Debug ("Generating emulator configuration file {0}", fileName);
				try {
					using (var sw = new StreamWriter (fileName, append: false, encoding: utf8_no_bom)) {
						sw.WriteLine ("avd.ini.encoding=UTF-8");
						// tag.display is written only when source.properties was found; it is
						// "default" when that file has no TagDisplay entry.
						if (!String.IsNullOrEmpty (tagId)) {
							sw.WriteLine ("tag.id={0}", tagId);
						}
						if (!String.IsNullOrEmpty (tagDisplay)) {
							sw.WriteLine ("tag.display={0}", tagDisplay);
						}
						sw.WriteLine ("hw.sdCard={0}", sdcardSize == null ? "no" : "yes");
						if (sdcardSize != null)
							sw.WriteLine ("sdcard.size={0}", sdcardSize);
						sw.WriteLine ("skin.name={0}", skinName);

						// The skin path points into the platform's skins directory when that skin
						// exists there; otherwise the bare skin name is written, for example QVGA.
						var skinPath = Path.Combine ("platforms", buildTarget, "skins", skinName);
						string skinFullPath = Path.Combine (basePath, skinPath);
						sw.WriteLine ("skin.path={0}", Directory.Exists (skinFullPath) ? skinPath : skinName);

						string val = GetAvdConfig (info.SkinDynamic, "no");
						sw.WriteLine ("skin.dynamic={0}", val);

						//
						// Platform tools 24.0 now default to the 64bit abi for cpu arch when creating
						// default avds instead of the 32bit version (options provided were x86_64,x86,armeabi-v7a,arm64-v8a,mips,mips64
						// given abi of x86_64 (which is the recommended default), so while we may have installed the x86 system image it didn't match.
						//
						sw.WriteLine ("hw.cpu.arch={0}", abiName);
						// CPU model and core count are written only when the manifest sets them.
						val = GetAvdConfig (info.CPUModel, null);
						if (!String.IsNullOrEmpty (val))
							sw.WriteLine ("hw.cpu.model={0}", val);

						val = GetAvdConfig (info.CPUCores, null);
						if (!String.IsNullOrEmpty (val))
							sw.WriteLine ("hw.cpu.ncores={0}", val);

						sw.WriteLine ("abi.type={0}", abiType);
						sw.WriteLine ("hw.ramSize={0}", ramSize);
						sw.WriteLine ("image.sysdir.1={0}", imageDir);
						sw.WriteLine ("vm.heapSize={0}", GetAvdConfig (info.HeapSize, DEFAULT_AVD_HEAPSIZE));
						sw.WriteLine ("hw.lcd.density={0}", GetAvdConfig (info.LcdDensity, DEFAULT_AVD_LCDDENSITY));
						if (abi == AndroidSystemImageAbi.ARM64_8A) {
							// A8 was the first Cortex-Ax chip supported by Android and should be fine
							// for ARM64_8A models (which are, for example: Galaxy Nexus, Nexus 4, N5, N6)
							// as per https://developer.android.com/ndk/guides/abis.html
							sw.WriteLine ("hw.cpu.model=cortex-a8");
						}
						
						val = GetAvdConfig (info.Accelerometer, null);
						if (!String.IsNullOrEmpty (val))
							sw.WriteLine ("hw.accelerometer={0}", val);

						val = GetAvdConfig (info.AudioInput, null);
						if (!String.IsNullOrEmpty (val))
							sw.WriteLine ("hw.audioInput={0}", val);

						val = GetAvdConfig (info.AudioOutput, null);
						if (!String.IsNullOrEmpty (val))
							sw.WriteLine ("hw.audioOutput={0}", val);

						val = GetAvdConfig (info.Battery, null);
						if (!String.IsNullOrEmpty (val))
							sw.WriteLine ("hw.battery={0}", val);
						
						// Cameras default to "none" and MainKeys, TrackBall and DPad to "no"; the
						// other hardware keys are left out when unset.
						val = GetAvdConfig (info.CameraFront, "none");
						sw.WriteLine ("hw.camera.front={0}", val);
						
						val = GetAvdConfig (info.CameraBack, "none");
						sw.WriteLine ("hw.camera.back={0}", val);
						
						val = GetAvdConfig (info.Gps, null);
						if (!String.IsNullOrEmpty (val))
							sw.WriteLine ("hw.gps={0}", val);

						val = GetAvdConfig (info.GPUEnabled, null);
						if (!String.IsNullOrEmpty (val))
							sw.WriteLine ("hw.gpu.enabled={0}", val);

						val = GetAvdConfig (info.GsmModem, null);
						if (!String.IsNullOrEmpty (val))
							sw.WriteLine ("hw.gsmModem={0}", val);

						val = GetAvdConfig (info.TouchScreen, null);
						if (!String.IsNullOrEmpty (val))
							sw.WriteLine ("hw.touchScreen={0}", val);

						val = GetAvdConfig (info.Keyboard, null);
						if (!String.IsNullOrEmpty (val))
							sw.WriteLine ("hw.keyboard={0}", val);

						val = GetAvdConfig (info.MainKeys, "no");
						sw.WriteLine ("hw.mainKeys={0}", val);

						val = GetAvdConfig (info.KeyboardLid, null);
						if (!String.IsNullOrEmpty (val))
							sw.WriteLine ("hw.keyboard.lid={0}", val);

						val = GetAvdConfig (info.TrackBall, "no");
						sw.WriteLine ("hw.trackBall={0}", val);
						
						val = GetAvdConfig (info.OrientationSensor, null);
						if (!String.IsNullOrEmpty (val))
							sw.WriteLine ("hw.sensors.orientation={0}", val);
						
						val = GetAvdConfig (info.ProximitySensor, null);
						if (!String.IsNullOrEmpty (val))
							sw.WriteLine ("hw.sensors.proximity={0}", val);

						// The manifest value is taken as megabytes; for example, 800 gives
						// disk.dataPartition.size=800M.
						val = GetAvdConfig (info.DataPartitionSize, null);
						if (!String.IsNullOrEmpty (val))
							sw.WriteLine ("disk.dataPartition.size={0}M", val);

						val = GetAvdConfig (info.DPad, "no");
						sw.WriteLine ("hw.dPad={0}", val);
					}
					Utilities.SetFileSystemEntryOwner (fileName, Utilities.UserName);
				} catch (Exception ex) {
					throw new InstallException (String.Format ("Failure to write AVD configuration file '{0}'", fileName), ex);
				}
			
				// The copied userdata.img is the second file AvdExists requires.
				fileName = Path.Combine (avdRealPath, "userdata.img");
				Log.Debug ("Copying user data image from {0} to {1}", imgSourcePath, fileName);
				try {
					File.Copy (imgSourcePath, fileName);
					Utilities.SetFileSystemEntryOwner (fileName, Utilities.UserName);
				} catch (Exception ex) {
					throw new InstallException (String.Format ("Failure to copy user data image file from '{0}' to '{1}'", imgSourcePath, fileName), ex);
				}
			
				// mksdcard is run from <sdk>/tools with the label X.A, the size and the target
				// file. A non-zero exit code logs the tool's output and throws the localized
				// SD-card error.
				string makesdcard = Path.Combine (basePath, "tools", sdkComponents ["mksdcard"]);
				try {
					fileName = Path.Combine (avdRealPath, "sdcard.img");
					Log.Debug ("Generating SD card image {0}", fileName);
					int exitCode = 0;
					string mkoutput = CommonUtilities.RunCommand (null, makesdcard, ref exitCode, false, psi => { psi.WindowStyle = ProcessWindowStyle.Hidden; }, "-l X.A", sdcardSize, fileName);
					if (exitCode != 0) {
						Log.Info ("{0} returned with error code {1}, output follows", makesdcard, exitCode);
						Log.Info (mkoutput);
						throw new InstallException (Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.SDImageCreationFailed);
					}
					Utilities.SetFileSystemEntryOwner (fileName, Utilities.UserName);
				} catch (InstallException) {
					throw;
				} catch (Exception ex) {
					throw new InstallException (Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.SDImageCreationFailed, ex);
				}
			
				Log.Debug ("AVD '{0}' created in '{1}'.", avdName, avdRealPath);
			}
		
			// Runs whether the AVD was just created or already existed, so the saved list also
			// names pre-existing manifest AVDs.
			SaveAvdList (avdList, avdName);
		}
		
		/// <summary>
		/// Ensures initialization, then returns the URL of every download item for the whole
		/// installation set, not only those for a selected instance. Any failure listing them is
		/// wrapped in InstallException.
		/// </summary>
		List <string> GetAllDownloadURLs ()
		{
			InitInstaller ();
			if (installer == null)
				throw new InvalidOperationException ("Installer hasn't been created and initialized yet");
			
			if (installationSet == null)
				throw new InvalidOperationException ("Installation set hasn't been initialized yet");
			
			try {
				// The whole set includes the main SDK archive, which otherwise only the SDK choice
				// hands on.
				installationSet.MainSdkUrl = new Uri (Info.Url as string, UriKind.Absolute);
				return installer.GetDownloadItems (installationSet).Select (download => download.Url.ToString ()).ToList ();
			} catch (Exception ex) {
				throw new InstallException (Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.CouldNotGetComponentList, ex);
			}
		}
		
		/// <summary>
		/// File names are relative to the SDK subdirectory the caller combines them with; CreateAvd
		/// adds "tools" for mksdcard.
		/// </summary>
		static void InitSdkComponents ()
		{
			sdkComponents ["manager"]	= Path.Combine ("tools", "lib", "sdkmanager.jar");
			sdkComponents ["emulator"]	= "emulator";
			sdkComponents ["android"]	= "android";
			sdkComponents ["adb"]		= "adb";
			sdkComponents ["mksdcard"]	= "mksdcard";
			sdkComponents ["aapt"]		= "aapt";
		}

		/// <summary>
		/// Sets conditions for whether the SDK and NDK targets lie under ~/Library, and registers
		/// "tools/android sdk" and "tools/android avd" under the SDK target as the documented
		/// manager commands.
		/// </summary>
		void UpdateManualInstallationEnvironmentForPlatform (string targetDir, NdkInfo ndk)
		{
			// Checks the placeholder-expanded NDK path, as the NDKTargetDir variable holds it; an
			// NDK without a TargetDir is not under ~/Library.
			if (ndk != null)
				SetDocCondition (Constants.AndroidManualInstallationDocConditions.NDKTargetDirIsLibrary, (AndroidUtilities.ParseDirectoryWithSpecialFolderPlaceholders (ndk.TargetDir) ?? String.Empty).StartsWith (libraryDir, StringComparison.Ordinal));

			SetDocCondition (Constants.AndroidManualInstallationDocConditions.TargetDirIsLibrary, targetDir.StartsWith (libraryDir, StringComparison.Ordinal));

			SetDocExecutable (Constants.AndroidManualInstallationDocExecutables.SdkManager, new DocExecutable {
				Path = Path.Combine (targetDir, "tools", "android"),
				Arguments = new List <string> {"sdk"}
			});

			SetDocExecutable (Constants.AndroidManualInstallationDocExecutables.AvdManager, new DocExecutable {
				Path = Path.Combine (targetDir, "tools", "android"),
				Arguments = new List <string> {"avd"}
			});
		}
		
		void KillAndroidProcesses (string targetPath)
		{
		}
		
		/// <summary>
		/// ~/…/MonoForAndroid/avd_list.txt under the user's application data path, holding a
		/// comma-separated list of AVD names.
		/// </summary>
		string GetAvdListLocation ()
		{
			return Path.Combine (Utilities.UserApplicationDataPath, "MonoForAndroid", "avd_list.txt");
		}
		
		/// <summary>
		/// Returns null when the file is missing or cannot be read; read errors are only logged.
		/// </summary>
		string GetOurAvdList ()
		{
			string avdListLocation = GetAvdListLocation ();
			if (!File.Exists (avdListLocation))
				return null;
			
			try {
				return File.ReadAllText (avdListLocation);
			} catch (Exception ex) {
				Log.Exception ("Failed to read AVD list from '{0}'", ex, avdListLocation);
				return null;
			}
		}
		
		/// <summary>
		/// Adds the name once, with an ordinal comparison, and rewrites the whole file; for
		/// example, ["A"] plus "B" is saved as "A,B". A failure to save is logged and not thrown.
		/// </summary>
		void SaveAvdList (List <string> avdList, string avdName)
		{
			if (!avdList.Contains (avdName, StringComparer.Ordinal))
				avdList.Add (avdName);
			
			string avdListLocation = GetAvdListLocation ();
			string dirname = Path.GetDirectoryName (avdListLocation);
			try {
				if (!Directory.Exists (dirname))
					Directory.CreateDirectory (dirname);
				
				// The parent directory is created first so the first save on a new machine
				// succeeds.
				File.WriteAllText (avdListLocation, String.Join (",", avdList.ToArray ()));
			} catch (Exception ex) {
				Log.Exception ("Failed to save AVD list to '{0}'", ex, avdListLocation);
			}
		}

		/// <summary>
		/// Dialog state for choosing an SDK. The UI marks an instance Selected or sets
		/// UseDefaultSdkLocation and Proceed, and UserInteractionComplete reads these back and
		/// writes AbortInstallation.
		/// </summary>
		public sealed class AndroidSelectSdkInteraction : IUserInteractionState
		{
			internal AndroidSelectSdkInteraction (ISoftwareItem owner, AndroidSDKInstaller installer, AndroidSDKInstaller.InstallationSet installationSet)
			{
				if (owner == null)
					throw new ArgumentNullException (nameof (owner));

				if (installer == null)
					throw new ArgumentNullException (nameof (installer));

				if (installationSet == null)
					throw new ArgumentNullException (nameof (installationSet));

				Owner = owner;
				Installer = installer;
				InstallationSet = installationSet;
			}
			
			public event EventHandler BusyStart;
			public event EventHandler BusyStop;
			
			public AndroidSDKInstaller.InstallationSet InstallationSet {
				get;
				private set;
			}
			
			public AndroidSDKInstaller Installer {
				get;
				private set;
			}

			public string MainSDKVersion {
				get;
				set;
			}
			
			public bool Proceed {
				get; set;
			}
			
			public bool AbortInstallation {
				get; set;
			}

			public int InteractionId {
				get; internal set;
			}

			public ISoftwareItem Owner {
				get; private set;
			}
			
			public bool UseDefaultSdkLocation {
				get; set;
			}
			
			public bool UpdateAVDs {
				get; set;
			}
			
			public List <AndroidSdkInstance> AvailableSdks {
				get; internal set;
			}
			
			/// <summary>
			/// Complete once the default location is chosen, when there is nothing to choose, or
			/// when any listed instance is marked Selected.
			/// </summary>
			public bool IsCompleted ()
			{
				List <AndroidSdkInstance> availableSdks = AvailableSdks;
				if (UseDefaultSdkLocation || availableSdks == null || availableSdks.Count == 0)
					return true;
				
				return availableSdks.Any (sdk => sdk != null && sdk.Selected);
			}

			public bool IsVisible ()
			{
				return true;
			}

			/// <summary>
			/// BeginBusy and EndBusy raise their events only when a handler is attached.
			/// </summary>
			public void BeginBusy ()
			{
				if (BusyStart == null)
					return;

				BusyStart (this, EventArgs.Empty);
			}

			public void EndBusy ()
			{
				if (BusyStop == null)
					return;

				BusyStop (this, EventArgs.Empty);
			}
		}
		
		/// <summary>
		/// Gives the SDK installer library access to host services such as logging, status,
		/// downloads, unzip, on-disk sizes and archive lookups. Every call is forwarded to
		/// Utilities, Log or the owning item.
		/// </summary>
		class SDKInstallerHelpers : IHelpers, ILogAdapter
		{
			AndroidSoftwareItem owner;
			InstallationSizes sizes;
			bool sizesChecked;

			public SDKInstallerHelpers (AndroidSoftwareItem owner)
			{
				if (owner == null)
					throw new ArgumentNullException (nameof (owner));

				this.owner = owner;
				// Points the library's static Logger at this instance, so installer messages go to
				// the host log from construction on.
				Logger.LogAdapter = this;
				Is64BitOS = Utilities.OSInformation.Is64Bit;
			}
			
			public bool Is64BitOS { get; private set; }

			public string HomeDirectory {
				get { return Utilities.HomeDirectory; }
			}

			public string UserName {
				get { return Utilities.UserName; }
			}

			public bool IsCaseSensitiveFileSystem {
				get;
				internal set;
			}

			public void Debug (string format, params object[] args)
			{
				Log.Debug (format, args);
			}

			public void Debug (string format, Exception ex, params object[] args)
			{
				Log.Debug (format, ex, args);
			}

			public void Error (string format, params object[] args)
			{
				Log.Error (format, args);
			}

			public void Exception (string format, Exception ex, params object[] args)
			{
				Log.Exception (format, ex, args);
			}

			public void Info (string format, params object[] args)
			{
				Log.Info (format, args);
			}

			public void Warning (string format, params object[] args)
			{
				Log.Warning (format, args);
			}

			/// <summary>
			/// Only Failed is reported; every other status leaves the installation status
			/// unchanged.
			/// </summary>
			public void SetOperationStatus (OperationStatus status)
			{
				Xamarin.Web.Installer.Reporting.InstallationStatus newStatus = Xamarin.Web.Installer.Reporting.InstallationStatus.InvalidStatus;
				switch (status) {
					case OperationStatus.Failed:
						newStatus = Xamarin.Web.Installer.Reporting.InstallationStatus.Failed;
						break;
				}

				if (newStatus == Xamarin.Web.Installer.Reporting.InstallationStatus.InvalidStatus)
					return;

				Utilities.LogStatus (newStatus, Xamarin.Web.Installer.Reporting.InstallationFailureCause.Other, null, true);
			}
			
			public bool IsSpecialFile (string filePath)
			{
				return Utilities.IsSpecialFile (filePath);
			}
			
			public void CopySpecialFile (string source, string target)
			{
				Utilities.CopySpecialFile (source, target);
			}

			public ulong GetUrlContentLength (Uri url)
			{
				return Utilities.GetDownloadSize (url.ToString (), false, null, null);
			}

			public string Unzip (string baseDirectory, string archivePath, string fileOwnerName = null)
			{
				return Utilities.Unzip (baseDirectory, archivePath, fileOwnerName, false);
			}

			/// <summary>
			/// Loads the installation size table once, on first call. It returns the on-disk-only
			/// size recorded for the URL, or 0 when the table is missing, has no components or
			/// lacks the URL.
			/// </summary>
			public ulong GetAndroidComponentOnDiskSize (Uri url)
			{
				if (sizesChecked) {
					if (sizes == null || !sizes.HasComponents)
						return 0;
				}

				if (!sizesChecked) {
					sizes = Utilities.GetInstallationSizes ();
					sizesChecked = true;

					if (sizes == null || !sizes.HasComponents)
						return 0;
				}

				// The first size from the table is discarded; only the on-disk-only figure is
				// used.
				if (sizes.GetSizes (url.ToString (), out long _, out long onDiskOnly))
					return (ulong)onDiskOnly;

				return 0;
			}

			/// <summary>
			/// Copies the response into the output stream in 8 KB chunks until Read returns 0 or
			/// less.
			/// </summary>
			static void DoDownload (long totalBytes, Stream responseStream, Stream outputStream, object state)
			{
				var buffer = new byte [8192];
				int count = buffer.Length;
				int read = 0;
				while (true) {
					read = responseStream.Read (buffer, 0, count);
					if (read <= 0)
						break;
					outputStream.Write (buffer, 0, read);
				}
			}

			/// <summary>
			/// Downloads the URL into the downloads directory, where the offline builder copies
			/// the catalogue from, and reads it as UTF-8. A failure is logged and returns false
			/// with output left null.
			/// </summary>
			public bool DownloadToString (Uri url, out string output)
			{
				output = null;
				try {
					output = File.ReadAllText (Utilities.DownloadUrl (url.ToString (), DoDownload, null, true, null, 60000, null, null, null, null), Encoding.UTF8);
					return true;
				} catch (Exception ex) {
					Log.Exception ("Download of {0} failed", ex, url);
					return false;
				}
			}
			
			// Unused under Mac OS X
			public string GetRegistryKeyValue (string subKeyPath, string keyName, bool check64Node)
			{
				return String.Empty;
			}

			/// <summary>
			/// Lets the installer find a downloaded archive by component name through the owner's
			/// componentToUrl and downloadedPaths.
			/// </summary>
			public string GetPathForNamedDownload (string name)
			{
				return owner.GetPathForNamedDownload (name);
			}

			#region gettext
			/// <summary>
			/// Translation calls are forwarded unchanged to GettextHelper.
			/// </summary>
			public string GetString (string s)
			{
				return GettextHelper.GetString (s);
			}

			public string GetPluralString (string s, string p, int n)
			{
				return GettextHelper.GetPluralString (s, p, n);
			}
			#endregion
		}
	}
}
