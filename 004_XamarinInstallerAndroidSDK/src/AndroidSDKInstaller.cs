/*
 * Finds Android SDK installations on disk, compares their components with a downloaded repository
 * manifest, and installs whatever is outdated. Discover must run first. In XamarinMode it parses
 * one vendor manifest; otherwise it parses the repository manifest, the add-ons list and each
 * system-image site that list names. The result is globalComponentDescriptors and the licence
 * table. Discover then detects components per candidate SDK path and moves any NDK into
 * ndkInstance. The query methods filter those components by an InstallationSet, and Install walks
 * the same filtered list in order: essentials, platforms, system images, add-ons, then the NDK.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

using Xamarin.Installer.Common;

using Mono.Unix.Native;
using Kajabity.Tools.Java;
using Xamarin.AndroidTools;
using AndroidExtensions = Xamarin.AndroidTools.Extensions;

namespace Xamarin.Installer.AndroidSDK
{
	/// <summary>
	/// All state lives in instance fields filled by Discover, except the helpers object, which the
	/// constructor stores in the shared CommonUtilities.Helpers, so a later installer replaces it
	/// for this one too.
	/// </summary>
	public class AndroidSDKInstaller
	{
		/// <summary>
		/// Describes what the caller wants installed. A null BuildToolVersion means the newest
		/// non-preview build tool, and a null MainSdkUrl means no main SDK download item is
		/// produced.
		/// </summary>
		public sealed class InstallationSet
		{
			public Version BuildToolVersion { get; set; }
			public List<InstallationSetPlatform> Platforms { get; set; }
			public Uri MainSdkUrl { get; set; }
		}

		/// <summary>
		/// One requested API level with its wanted system images; GetComponentsForSet treats a null
		/// SystemImages list as empty, so the platform is still selected but no images are.
		/// </summary>
		public sealed class InstallationSetPlatform
		{
			public string ApiLevel { get; set; }
			public List<SystemImageSpec> SystemImages { get; set; }
		}

		#region Private constants

		/// <summary>
		/// GetLicenses puts this licence first whenever the instance needs a main SDK update, and
		/// later components using the same id do not add it again.
		/// </summary>
		public const string MainSDKLicenseID = "android-sdk-license";

		const string DEFAULT_BASE_REPOSITORY_URL         = "https://dl-ssl.google.com/android/repository/";
		const int DEFAULT_REPOSITORY_VERSION_NUMBER_START = 12;
		/// <summary>
		/// Takes the repository version number as its only argument; with the default start of 12,
		/// ResetURIs builds repository-12.xml relative to the base URL.
		/// </summary>
		const string DEFAULT_REPOSITORY_MANIFEST_NAME    = "repository-{0}.xml";
		const string DEFAULT_ADDONS_LIST_NAME            = "addons_list-2.xml";
		/// <summary>
		/// This name and COMPONENT_NDK_NAME are used both as the download item Name/Id and as the
		/// key for GetPathForNamedDownload at install time, so the two uses must stay equal.
		/// </summary>
		const string COMPONENT_MAIN_SDK_NAME             = "Android SDK";
		const string COMPONENT_NDK_NAME                  = "Android NDK";

		// Xamarin components
		readonly static Uri DefaultXamarinManifestURL    = new Uri ($"https://download.vendor.example/Installer/vendor-android-sdk.xml");

		#endregion

		/// <summary>
		/// The preamble decoded to a string lets LoadXML strip a leading byte order mark from
		/// downloaded text before XmlDocument parses it.
		/// </summary>
		static string utf8BOM = Encoding.UTF8.GetString (Encoding.UTF8.GetPreamble ());

		readonly string macLibraryDir;
		readonly string macDefaultSdkTargetPath;

		/// <summary>
		/// Holds the last document ParseManifest loaded, so every add-on site manifest parsed after
		/// the main one replaces it.
		/// </summary>
		XmlDocument androidManifest;
		/// <summary>
		/// Passed by reference as the out argument of ParseManifest for the main or vendor
		/// manifest, so it already holds the new manager when LoadLicenses runs inside that parse;
		/// add-on site parses use a local manager and leave this one in place for their licence
		/// queries.
		/// </summary>
		XmlNamespaceManager globalNsmgr;
		/// <summary>
		/// These four overrides stay null until set; the public getters then return the DEFAULT_
		/// constants instead.
		/// </summary>
		string baseRepositoryURL;
		string googleRepositoryManifestNameFormat;
		string googleAddonsListName;
		int? googleRepositoryVersionNumberStart;
		/// <summary>
		/// Licence text by id, compared ignoring case; it accumulates across every manifest parsed,
		/// including add-on sites, and the first text seen for an id wins.
		/// </summary>
		Dictionary<string, string> licenses;
		/// <summary>
		/// Shared by all instances: Discover clears and refills it when fromScratch, and
		/// DetectSdkComponents creates one fresh component per descriptor for each SDK path.
		/// </summary>
		List<AndroidComponentDescriptorBase> globalComponentDescriptors;
		/// <summary>
		/// Extra per-component-type data keyed by type, such as the NDK target directory Discover
		/// stores; GetComponentData reads it back.
		/// </summary>
		Dictionary<Type, object> componentData;
		List<AndroidSdkInstance> discoveredInstances;
		/// <summary>
		/// Both follow the file system's case rule so path keys and path comparisons agree; with a
		/// case-insensitive file system, differently cased spellings of one path are treated as one
		/// SDK.
		/// </summary>
		StringComparer filesystemComparer;
		StringComparison filesystemComparison;
		/// <summary>
		/// Set only when Discover finds an NDK that needs updating; CreateNdkDownloadItem and
		/// InstallNDK both depend on it.
		/// </summary>
		AndroidComponentNDK ndkInstance;
		Uri xamarinManifestURL;
		Uri repositoryManifestURL;

		public event EventHandler<InstallationProgressEventArgs> InstallationProgress;

		/// <summary>
		/// Blank or null assignments fall back to the default, and every assignment rebuilds the
		/// repository and add-ons URLs through ResetURIs.
		/// </summary>
		public string BaseRepositoryURL {
			get { return GetURIComponent (baseRepositoryURL, DEFAULT_BASE_REPOSITORY_URL); }
			set { SetURIComponent (value, ref baseRepositoryURL); }
		}

		public string GoogleRepositoryManifestNameFormat {
			get { return GetURIComponent (googleRepositoryManifestNameFormat, DEFAULT_REPOSITORY_MANIFEST_NAME); }
			set { SetURIComponent (value, ref googleRepositoryManifestNameFormat); }
		}

		public string GoogleAddonsListName {
			get { return GetURIComponent (googleAddonsListName, DEFAULT_ADDONS_LIST_NAME); }
			set { SetURIComponent (value, ref googleAddonsListName); }
		}

		/// <summary>
		/// Setting this also rebuilds the URLs, because the manifest name is formatted with this
		/// number.
		/// </summary>
		public int GoogleRepositoryVersionNumberStart {
			get {
				if (googleRepositoryVersionNumberStart.HasValue)
					return googleRepositoryVersionNumberStart.Value;
				return DEFAULT_REPOSITORY_VERSION_NUMBER_START;
			}
			set {
				googleRepositoryVersionNumberStart = value;
				ResetURIs ();
			}
		}

		/// <summary>
		/// In XamarinMode the stored value is ignored and XamarinManifestURL is returned; otherwise
		/// ResetURIs keeps the stored value in step with the base URL and name format.
		/// </summary>
		public Uri RepositoryManifestURL {
			get { return XamarinMode ? XamarinManifestURL : repositoryManifestURL; }
			private set { repositoryManifestURL = value; }
		}

		public Uri XamarinManifestURL {
			get { return GetURIComponent (xamarinManifestURL, DefaultXamarinManifestURL); }
			set { SetURIComponent (value, ref xamarinManifestURL); }
		}

		/// <summary>
		/// Built only by ResetURIs outside XamarinMode; CreateDescriptors downloads it after the
		/// main repository manifest.
		/// </summary>
		public Uri GoogleAddonsListURL { get; private set; }

		public List<AndroidSdkInstance> DiscoveredSdkInstances {
			get { return discoveredInstances; }
		}

		/// <summary>
		/// Taken from the first discovered instance that has an NDK component; if a later Discover
		/// finds no NDK, the earlier value remains.
		/// </summary>
		public bool NeedsNDKUpdate { get; private set; }

		public bool XamarinMode { get; set; }

		/// <summary>
		/// Assigning XamarinManifestURL already calls ResetURIs; the explicit call repeats it. In
		/// XamarinMode ResetURIs does nothing, while in the other mode it builds the repository and
		/// add-ons URLs from the defaults.
		/// </summary>
		public AndroidSDKInstaller (IHelpers helpers, bool xamarinMode = true)
		{
			if (helpers == null)
				throw new ArgumentNullException ("helpers");

			CommonUtilities.Helpers = helpers;
			XamarinMode = xamarinMode;
			filesystemComparer = helpers.IsCaseSensitiveFileSystem ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
			filesystemComparison = helpers.IsCaseSensitiveFileSystem ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
			macLibraryDir = Path.Combine (helpers.HomeDirectory, "Library");
			// GetFullPath normalises the path so it compares equal to the normalised candidate
			// paths in Discover and FindInstance.
			macDefaultSdkTargetPath = Path.GetFullPath (Path.Combine (macLibraryDir, "Developer", "Xamarin", "android-sdk-macosx"));
			XamarinManifestURL = DefaultXamarinManifestURL;
			ResetURIs ();
		}

		/// <summary>
		/// A null path means the platform default SDK path, but an empty one throws. The lookup
		/// compares the full path under the file-system case rule and returns null when nothing was
		/// discovered or nothing matches.
		/// </summary>
		public AndroidSdkInstance FindInstance (string forPath)
		{
			if (forPath == null)
				return FindInstance (GetDefaultSdkPath ());
			if (String.IsNullOrEmpty (forPath))
				throw new ArgumentException ("must not be an empty string", "forPath");

			string path = Path.GetFullPath (forPath);
			if (discoveredInstances == null || discoveredInstances.Count == 0) {
				Logger.Info ("No Android SDK instance matching the '{0}' path", path);
				return null;
			}

			return discoveredInstances.FirstOrDefault (sdk => String.Compare (sdk.Path, path, filesystemComparison) == 0);
		}

		/// <summary>
		/// A failed download returns false, but a downloaded Google manifest that cannot be parsed
		/// throws. In that mode the repository and add-on descriptors all end up in the one list
		/// passed by reference.
		/// </summary>
		bool CreateDescriptors (ref List<AndroidComponentDescriptorBase> componentDescriptors)
		{
			string manifest;
			if (!CommonUtilities.Helpers.DownloadToString (RepositoryManifestURL, out manifest))
				return false;

			if (XamarinMode)
				return ParseXamarinAndroidManifest (manifest, ref componentDescriptors);

			var baseURL = new Uri (BaseRepositoryURL);
			if (!ParseGoogleAndroidManifest (manifest, baseURL, ref componentDescriptors))
				throw new InvalidOperationException ("Unable to parse Android SDK repository manifest");

			if (!CommonUtilities.Helpers.DownloadToString (GoogleAddonsListURL, out manifest))
				return false;

			if (!ParseAddonsList (manifest, baseURL, ref componentDescriptors))
				throw new InvalidOperationException ("Unable to parse Android SDK Add-ons list");

			return true;
		}

		/// <summary>
		/// A second call for the same type replaces the earlier value; the dictionary is created on
		/// first use.
		/// </summary>
		void AddComponentData (Type componentType, object data)
		{
			if (componentType == null)
				throw new ArgumentNullException ("componentType");

			if (componentData == null)
				componentData = new Dictionary<Type, object> ();
			componentData [componentType] = data;
		}

		/// <summary>
		/// Returns false with default(T) when nothing is stored for the type; the cast throws
		/// InvalidCastException if the stored object is not a T.
		/// </summary>
		internal bool GetComponentData<T> (Type componentType, out T data)
		{
			data = default (T);
			if (componentData == null || !componentData.ContainsKey (componentType))
				return false;

			data = (T)componentData [componentType];
			return true;
		}

		/// <summary>
		/// Must run before the query and install methods, which read the descriptors and instances
		/// it builds. fromScratch false reuses existing descriptors when there are any and keeps
		/// earlier instances, so detection runs only for paths not seen before.
		/// </summary>
		public bool Discover (string mainSDKVersionString, List<string> sdkLocations = null, string ndkTargetDirectory = null, bool fromScratch = true)
		{
			mainSDKVersionString = mainSDKVersionString.SafeTrim ();
			if (String.IsNullOrEmpty (mainSDKVersionString))
				throw new ArgumentException ("Must not be null, empty or all whitespace", "mainSDKVersionString");

			ndkTargetDirectory = ndkTargetDirectory.SafeTrim ();
			if (!String.IsNullOrEmpty (ndkTargetDirectory))
				AddComponentData (typeof (AndroidComponentNDK), ndkTargetDirectory);

			// The parsed version is the threshold DetectSdkComponents compares each SDK's tools
			// revision against.
			Version mainSdkVersion = AndroidExtensions.TryParseAsAndroidVersion (mainSDKVersionString, true);
			if (fromScratch || globalComponentDescriptors == null) {
				if (globalComponentDescriptors != null)
					globalComponentDescriptors.Clear ();
				if (!CreateDescriptors (ref globalComponentDescriptors))
					return false;
			}

			// Keyed by full path with the file-system comparer, so an SDK listed several times is
			// detected only once.
			var sdkInstances = new Dictionary<string, AndroidSdkInstance> (filesystemComparer);
			if (!fromScratch && discoveredInstances != null) {
				discoveredInstances.ForEach (instance => {
					if (instance == null || sdkInstances.ContainsKey (instance.Path))
						return;
					sdkInstances [instance.Path] = instance;
				});
			}

			// Candidates come from the paths AndroidSdk already knows, then the caller's
			// locations, then the platform defaults; order matters only in that the first spelling
			// of a duplicate path is the one kept.
			var sdkPaths = new List<string> ();
			if (AndroidSdk.AllAndroidSdkPaths != null)
				sdkPaths.AddRange (AndroidSdk.AllAndroidSdkPaths);
			if (sdkLocations != null)
				sdkPaths.AddRange (sdkLocations);
			AddDefaultSdkPaths (sdkPaths);

			string defaultSdkPath = GetDefaultSdkPath ();
			foreach (string sdkPath in sdkPaths) {
				if (String.IsNullOrEmpty (sdkPath))
					continue;

				string fullPath = Path.GetFullPath (sdkPath);
				// Example: on a case-insensitive system, "C:\sdk" and "c:\SDK" normalise to one
				// key and the second is skipped without detection.
				if (sdkInstances.ContainsKey (fullPath))
					continue;

				var sdkInstance = new AndroidSdkInstance ();
				sdkInstance.Path = fullPath;
				// IsDefault marks the instance whose path equals the platform default, compared
				// under the same case rule.
				sdkInstance.IsDefault = String.Compare (fullPath, defaultSdkPath, filesystemComparison) == 0;
				DetectSdkComponents (sdkInstance, mainSdkVersion);
				sdkInstances [fullPath] = sdkInstance;
			}

			if (fromScratch || discoveredInstances == null) {
				discoveredInstances = sdkInstances.Values.ToList ();
			} else {
				// When merging, instances carried over from earlier runs are already in the list;
				// only newly detected ones are appended.
				sdkInstances.Values.ToList ().ForEach (instance => {
					if (discoveredInstances.Contains (instance))
						return;
					discoveredInstances.Add (instance);
				});
			}

			// Selection is set automatically only when exactly one instance exists; with several,
			// the caller must choose.
			if (discoveredInstances.Count == 1)
				discoveredInstances [0].Selected = true;

			// The NDK is tracked once for the installer, not per instance. The first NDK found is
			// kept and each instance's NDK component is removed, so per-instance component lists
			// no longer contain it.
			AndroidComponentNDK ndk = null;
			foreach (AndroidSdkInstance instance in discoveredInstances) {
				AndroidComponentNDK instanceNdk = GetComponents<AndroidComponentNDK> (instance, null, false).FirstOrDefault ();
				if (instanceNdk == null)
					continue;
				if (ndk == null)
					ndk = instanceNdk;
				instance.Components.Remove (instanceNdk);
			}

			if (ndk != null) {
				NeedsNDKUpdate = ndk.NeedsUpdate;
				if (NeedsNDKUpdate)
					ndkInstance = ndk;
			}

			return true;
		}

		/// <summary>
		/// On Windows both the legacy and the current local base path are tried; platforms other
		/// than Mac and Windows add nothing here.
		/// </summary>
		void AddDefaultSdkPaths (List<string> sdkPaths)
		{
			switch (AndroidSDKContext.Instance.Platform) {
				case AndroidSDKPlatform.Mac:
					sdkPaths.Add (GetDefaultSdkPath ());
					break;

				case AndroidSDKPlatform.Windows:
					sdkPaths.Add (Path.GetFullPath (Path.Combine (AndroidUtilities.LegacyGetLocalBasePath (), "AndroidSDK")));
					sdkPaths.Add (GetDefaultSdkPath ());
					break;
			}
		}

		/// <summary>
		/// Throws for any platform other than Mac and Windows.
		/// </summary>
		string GetDefaultSdkPath ()
		{
			switch (AndroidSDKContext.Instance.Platform) {
				case AndroidSDKPlatform.Mac:
					return macDefaultSdkTargetPath;

				case AndroidSDKPlatform.Windows:
					return Path.GetFullPath (Path.Combine (AndroidUtilities.GetLocalBasePath (), "AndroidSDK"));

				default:
					throw new InvalidOperationException ("Internal error: unsupported platform");
			}
		}

		/// <summary>
		/// Returns an empty string, not null, both when no licences were loaded and when the id is
		/// unknown; only the unknown-id case logs a warning.
		/// </summary>
		public string GetLicense (string licenseId)
		{
			if (licenseId == null)
				throw new ArgumentNullException ("licenseId");

			if (licenses == null) {
				Logger.Debug ("No Android SDK licenses loaded");
				return String.Empty;
			}

			string license;
			if (licenses.TryGetValue (licenseId, out license))
				return license;

			Logger.Warning ("License ID '{0}' not found", licenseId);
			return String.Empty;
		}

		/// <summary>
		/// Returns null when the set selects no components or none needs a licence. Otherwise the
		/// main SDK licence comes first if needed, then one entry per licence id of the outdated
		/// components, ids compared ignoring case. The callback returns false so every component
		/// is visited.
		/// </summary>
		public List<string> GetLicenses (AndroidSdkInstance instance, InstallationSet installationSet)
		{
			List<AndroidComponentBase> components = GetComponentsForSet (instance, installationSet);
			if (components == null || components.Count == 0)
				return null;

			var usedIds = new HashSet<string> (StringComparer.OrdinalIgnoreCase);
			var ret = new List<string> ();
			if (instance.NeedsMainSDKUpdate) {
				ret.Add (GetLicense (MainSDKLicenseID));
				usedIds.Add (MainSDKLicenseID);
			}

			ForEachOutdatedComponent (components, installationSet, component => {
				if (!usedIds.Contains (component.UsesLicense)) {
					ret.Add (GetLicense (component.UsesLicense));
					usedIds.Add (component.UsesLicense);
				}
				return false;
			});

			return ret.Count > 0 ? ret : null;
		}

		/// <summary>
		/// With checkNeedsUpdate false every component of type T is returned; matches null accepts
		/// all. The result is lazy and is filtered when enumerated.
		/// </summary>
		static IEnumerable<T> GetComponents<T> (AndroidSdkInstance instance, Func<T, bool> matches = null, bool checkNeedsUpdate = true) where T : AndroidComponentBase
		{
			if (instance == null)
				throw new ArgumentNullException ("instance");

			return instance.Components.OfType<T> ().Where (c => (!checkNeedsUpdate || c.NeedsUpdate) && (matches == null || matches (c)));
		}

		static bool SystemImageMatchesSpec (AndroidComponentSystemImage c, SystemImageSpec spec)
		{
			// The ABI is compared by equality and the tag by case-sensitive ordinal comparison.
			return c.Abi == spec.ABI && String.Compare (c.TagId, spec.Tag, StringComparison.Ordinal) == 0;
		}

		/// <summary>
		/// Builds the candidate list in a fixed order: outdated tools, the chosen build tool,
		/// outdated platform tools, outdated platforms and system images for the requested API
		/// levels, then add-ons needed by components that are present or already chosen.
		/// </summary>
		List<AndroidComponentBase> GetComponentsForSet (AndroidSdkInstance instance, InstallationSet installationSet)
		{
			if (instance == null)
				throw new ArgumentNullException ("instance");
			if (installationSet == null)
				throw new ArgumentNullException ("installationSet");

			var ret = new List<AndroidComponentBase> ();
			ret.AddRange (GetComponents<AndroidComponentTool> (instance, null, true));

			AndroidComponentBuildTool buildTool = null;
			// An explicit version must match exactly one outdated build tool by parsed revision.
			// None throws, and SingleOrDefault also throws if two outdated revisions parse to the
			// same version.
			if (installationSet.BuildToolVersion != null) {
				buildTool = GetComponents<AndroidComponentBuildTool> (instance, null, true)
					.SingleOrDefault (c => AndroidExtensions.TryParseAsAndroidVersion (c.Revision, true) == installationSet.BuildToolVersion);
				if (buildTool == null)
					throw new InvalidOperationException (String.Format ("Build Tools v{0} not found in the Android SDK repository", installationSet.BuildToolVersion));
			} else {
				// Without a version, the newest non-preview build tool is picked from all of them,
				// outdated or not, and kept only if it needs updating. Example: with 23.0.1
				// current and 22.0.1 outdated, 23.0.1 is picked and dropped, so no build tool is
				// selected.
				buildTool = GetComponents<AndroidComponentBuildTool> (instance, null, false)
					.Where (c => !c.IsPreview)
					.OrderByDescending (c => AndroidExtensions.TryParseAsAndroidVersion (c.Revision, true))
					.FirstOrDefault (c => c != null);
				if (buildTool != null && !buildTool.NeedsUpdate)
					buildTool = null;
			}

			if (buildTool != null)
				ret.Add (buildTool);

			ret.AddRange (GetComponents<AndroidComponentPlatformTool> (instance, null, true));

			if (installationSet.Platforms != null && installationSet.Platforms.Count > 0) {
				// The first entry per API level wins, compared ignoring case; a null image list
				// becomes empty.
				var apis = new Dictionary<string, List<SystemImageSpec>> (StringComparer.OrdinalIgnoreCase);
				installationSet.Platforms.ForEach (c => {
					if (apis.ContainsKey (c.ApiLevel))
						return;
					apis [c.ApiLevel] = c.SystemImages ?? new List<SystemImageSpec> ();
				});

				// Preview platforms are never selected here, even when their API level is
				// requested.
				ret.AddRange (GetComponents<AndroidComponentPlatform> (instance, null, true)
					.Where (c => !c.IsPreview && apis.ContainsKey (c.ApiLevel)));
				ret.AddRange (GetComponents<AndroidComponentSystemImage> (instance, null, true)
					.Where (c => apis.ContainsKey (c.ApiLevel) && apis [c.ApiLevel].Any (abiSpec => SystemImageMatchesSpec (c, abiSpec))));
			}

			// Add-ons are gathered for components that are already present or were selected above;
			// they are added after this pass, so they do not pull in further add-ons themselves.
			IEnumerable<AndroidComponentBase> withAddons = instance.Components.Where (c => c.AddonsInfo != null && c.AddonsInfo.Count > 0 && (c.Present || ret.Contains (c)));
			var addons = new List<AndroidComponentBase> ();
			foreach (AndroidComponentBase component in withAddons)
				AddAddons (component.AddonsInfo, addons, instance);
			ret.AddRange (addons);

			return ret;
		}

		void AddAddons (List<AndroidAddonDependencyInfo> addonDeps, List<AndroidComponentBase> components, AndroidSdkInstance instance = null)
		{
			if (addonDeps == null || addonDeps.Count == 0)
				return;

			foreach (AndroidAddonDependencyInfo adi in addonDeps)
				AddAddon (adi, components, instance);
		}

		/// <summary>
		/// Prefers an add-on component already detected in the instance, so its detection state is
		/// kept. Otherwise it creates a new component from the first matching global descriptor. A
		/// dependency matching neither is skipped silently.
		/// </summary>
		void AddAddon (AndroidAddonDependencyInfo adi, List<AndroidComponentBase> components, AndroidSdkInstance instance)
		{
			if (adi == null)
				return;

			AndroidComponentAddon addon;
			if (instance != null && instance.Components != null && instance.Components.Count > 0) {
				addon = instance.Components.OfType<AndroidComponentAddon> ().FirstOrDefault (a => AddonMatches (adi, a));
				if (addon != null) {
					StoreAddon (addon, components);
					return;
				}
			}

			if (globalComponentDescriptors == null || globalComponentDescriptors.Count == 0)
				return;

			AndroidAddonDescriptor desc = globalComponentDescriptors.OfType<AndroidAddonDescriptor> ().FirstOrDefault (d => AddonMatches (adi, d));
			if (desc == null)
				return;

			// Uses the descriptor's own base URL, or null when it has none, rather than
			// BaseRepositoryURL.
			addon = desc.CreateComponent (desc.BaseURL == null ? null : desc.BaseURL.ToString (), this) as AndroidComponentAddon;
			if (addon == null)
				throw new InvalidOperationException (String.Format ("Unable to create component from Android AddOn descriptor [Vendor = {0} ({1}); Name = {2} ({3})]",
					desc.VendorDisplay, desc.VendorId, desc.NameDisplay, desc.NameId));

			StoreAddon (addon, components);
		}

		/// <summary>
		/// Adds the add-on only when it is not already in the list, as judged by the component's
		/// Equals.
		/// </summary>
		void StoreAddon (AndroidComponentAddon addon, List<AndroidComponentBase> components)
		{
			if (addon == null || components == null || components.Contains (addon))
				return;

			components.Add (addon);
		}

		static bool AddonMatches (AndroidAddonDependencyInfo adi, AndroidComponentAddon addon)
		{
			return AddonMatches (adi, addon.ApiLevel, addon.NameDisplay, addon.NameId, addon.VendorDisplay, addon.VendorId);
		}

		static bool AddonMatches (AndroidAddonDependencyInfo adi, AndroidAddonDescriptor addonDesc)
		{
			return AddonMatches (adi, addonDesc.ApiLevel, addonDesc.NameDisplay, addonDesc.NameId, addonDesc.VendorDisplay, addonDesc.VendorId);
		}

		/// <summary>
		/// All five fields must match with case-sensitive ordinal comparison, so a dependency
		/// differing only in letter case does not match.
		/// </summary>
		static bool AddonMatches (AndroidAddonDependencyInfo adi, string apiLevel, string nameDisplay, string nameId, string vendorDisplay, string vendorId)
		{
			return String.Compare (adi.ApiLevel, apiLevel, StringComparison.Ordinal) == 0 &&
				String.Compare (adi.NameDisplay, nameDisplay, StringComparison.Ordinal) == 0 &&
				String.Compare (adi.NameId, nameId, StringComparison.Ordinal) == 0 &&
				String.Compare (adi.VendorDisplay, vendorDisplay, StringComparison.Ordinal) == 0 &&
				String.Compare (adi.VendorId, vendorId, StringComparison.Ordinal) == 0;
		}

		/// <summary>
		/// Same rule, applied to the caller-supplied values in InstallAddon.
		/// </summary>
		static bool AddonMatches (AndroidComponentAddon addon, string apiLevel, string nameDisplay, string nameId, string vendorDisplay, string vendorId)
		{
			return String.Compare (addon.ApiLevel, apiLevel, StringComparison.Ordinal) == 0 &&
				String.Compare (addon.NameDisplay, nameDisplay, StringComparison.Ordinal) == 0 &&
				String.Compare (addon.NameId, nameId, StringComparison.Ordinal) == 0 &&
				String.Compare (addon.VendorDisplay, vendorDisplay, StringComparison.Ordinal) == 0 &&
				String.Compare (addon.VendorId, vendorId, StringComparison.Ordinal) == 0;
		}

		/// <summary>
		/// True only for an outdated platform whose API level appears in the set, compared ignoring
		/// case.
		/// </summary>
		static bool PlatformNeedsUpdate (AndroidComponentPlatform component, InstallationSet installationSet)
		{
			if (component == null || !component.NeedsUpdate || installationSet.Platforms == null)
				return false;

			return installationSet.Platforms.Any (c => String.Compare (c.ApiLevel, component.ApiLevel, StringComparison.OrdinalIgnoreCase) == 0);
		}

		/// <summary>
		/// A null component, an up-to-date one, or a set without a platform list yields false.
		/// </summary>
		static bool SystemImageNeedsUpdate (AndroidComponentSystemImage component, InstallationSet installationSet)
		{
			if (component == null || !component.NeedsUpdate || installationSet.Platforms == null)
				return false;

			return installationSet.Platforms.Any (c => String.Compare (c.ApiLevel, component.ApiLevel, StringComparison.OrdinalIgnoreCase) == 0 &&
								c.SystemImages != null &&
								c.SystemImages.Any (si => SystemImageMatchesSpec (component, si)));
		}

		/// <summary>
		/// The set is not consulted: any outdated add-on in the list qualifies.
		/// </summary>
		static bool AddonNeedsUpdate (AndroidComponentAddon addon, InstallationSet set)
		{
			return addon != null && addon.NeedsUpdate;
		}

		public void ForEachOutdatedComponent (AndroidSdkInstance instance, InstallationSet installationSet, Func<AndroidComponentBase, bool> func)
		{
			ForEachOutdatedComponent (GetComponentsForSet (instance, installationSet), installationSet, func);
		}

		/// <summary>
		/// A component is offered to func only when it needs an update and is either essential or
		/// passes its type-specific check; func returning true stops the walk. Non-essential
		/// components other than platforms, system images and add-ons are never offered.
		/// </summary>
		static void ForEachOutdatedComponent (List<AndroidComponentBase> components, InstallationSet installationSet, Func<AndroidComponentBase, bool> func)
		{
			if (components == null || components.Count == 0)
				return;
			if (func == null)
				throw new ArgumentNullException ("func");

			foreach (AndroidComponentBase component in components) {
				if (component == null)
					continue;

				if (component.IsEssential ||
				    PlatformNeedsUpdate (component as AndroidComponentPlatform, installationSet) ||
				    SystemImageNeedsUpdate (component as AndroidComponentSystemImage, installationSet) ||
				    AddonNeedsUpdate (component as AndroidComponentAddon, installationSet)) {
					if (component.NeedsUpdate && func (component))
						return;
				}
			}
		}

		/// <summary>
		/// Returns early when the main SDK needs updating or nothing is selected; the NDK flag
		/// counts in both paths. The callback's assignment expression evaluates to true, so the
		/// walk stops at the first outdated component.
		/// </summary>
		public bool InstanceNeedsUpdate (AndroidSdkInstance instance, InstallationSet installationSet)
		{
			List<AndroidComponentBase> components = GetComponentsForSet (instance, installationSet);
			if (instance.NeedsMainSDKUpdate || components == null || components.Count == 0)
				return instance.NeedsMainSDKUpdate | NeedsNDKUpdate;

			bool needsUpdate = false;
			ForEachOutdatedComponent (components, installationSet, component => needsUpdate = true);
			needsUpdate |= NeedsNDKUpdate;

			return needsUpdate;
		}

		bool HasAnyUpdatesOf<T> (AndroidSdkInstance instance, InstallationSet installationSet) where T : AndroidComponentBase
		{
			List<AndroidComponentBase> components = GetComponentsForSet (instance, installationSet);
			if (components == null || components.Count == 0)
				return false;

			bool hasUpdates = false;
			// The callback returns whether the component is a T, so the walk goes on past other
			// types and stops at the first T, leaving hasUpdates true; if no T is offered it ends
			// false.
			ForEachOutdatedComponent (components, installationSet, component => hasUpdates = component is T);

			return hasUpdates;
		}

		public bool HasDocUpdates (AndroidSdkInstance instance, InstallationSet installationSet)
		{
			return HasAnyUpdatesOf<AndroidComponentDoc> (instance, installationSet);
		}

		public bool HasSampleUpdates (AndroidSdkInstance instance, InstallationSet installationSet)
		{
			return HasAnyUpdatesOf<AndroidComponentSamples> (instance, installationSet);
		}

		public bool HasPlatformUpdates (AndroidSdkInstance instance, InstallationSet installationSet)
		{
			return HasAnyUpdatesOf<AndroidComponentPlatform> (instance, installationSet);
		}

		public bool HasPlatformToolUpdates (AndroidSdkInstance instance, InstallationSet installationSet)
		{
			return HasAnyUpdatesOf<AndroidComponentPlatformTool> (instance, installationSet);
		}

		public bool HasBuildToolUpdates (AndroidSdkInstance instance, InstallationSet installationSet)
		{
			return HasAnyUpdatesOf<AndroidComponentBuildTool> (instance, installationSet);
		}

		public bool HasToolUpdates (AndroidSdkInstance instance, InstallationSet installationSet)
		{
			return HasAnyUpdatesOf<AndroidComponentTool> (instance, installationSet);
		}

		public bool HasAddonUpdates (AndroidSdkInstance instance, InstallationSet installationSet)
		{
			return HasAnyUpdatesOf<AndroidComponentAddon> (instance, installationSet);
		}

		/// <summary>
		/// Used by the instance-free GetDownloadItems, so it judges descriptors only. Platform
		/// descriptors count when the set lists their API level, ignoring case, and descriptors no
		/// earlier check accepts count only if essential. installationSet.Platforms must not be
		/// null here.
		/// </summary>
		static bool DescriptorInSet (AndroidComponentDescriptorBase desc, InstallationSet installationSet)
		{
			if (desc == null)
				return false;

			var pdesc = desc as AndroidPlatformDescriptor;
			if (pdesc != null && installationSet.Platforms.Any (c => String.Compare (c.ApiLevel, pdesc.ApiLevel, StringComparison.OrdinalIgnoreCase) == 0))
				return true;

			var sdesc = desc as AndroidSystemImageDescriptor;
			if (sdesc != null && installationSet.Platforms.Any (c => String.Compare (c.ApiLevel, sdesc.ApiLevel, StringComparison.OrdinalIgnoreCase) == 0 &&
									       c.SystemImages != null &&
									       c.SystemImages.Any (si => si.ABI == AndroidUtilities.StringToAbi (sdesc.Abi))))
				return true;

			return desc.IsEssential;
		}

		static AndroidDownloadItem CreateDownloadItem (AndroidComponentBase component)
		{
			// Id and Name are both the component name, which InstallComponent later passes to
			// GetPathForNamedDownload to find this download.
			var item = new AndroidDownloadItem {
				Description = component.Description,
				Name = component.Name,
				Id = component.Name,
				Url = component.FullArchiveURL,
				Component = component
			};
			Logger.Debug ("Android SDK component '{0}' download URL: {1}", component.Name, item.Url);

			return item;
		}

		static AndroidDownloadItem CreateMainSdkDownloadItem (InstallationSet installationSet)
		{
			Logger.Debug ("Main Android SDK download URL: {0}", installationSet.MainSdkUrl);
			return new AndroidDownloadItem {
				Description = "Main Android SDK Archive",
				Name = COMPONENT_MAIN_SDK_NAME,
				Id = COMPONENT_MAIN_SDK_NAME,
				Url = installationSet.MainSdkUrl
			};
		}

		AndroidDownloadItem CreateNdkDownloadItem ()
		{
			// Callers check ndkInstance first; reaching this without one means Discover found no
			// NDK needing an update.
			if (ndkInstance == null)
				throw new InvalidOperationException ("NDK instance is not defined");

			Logger.Debug ("Android NDK download URL: {0}", ndkInstance.FullArchiveURL);
			return new AndroidDownloadItem {
				Description = "Android NDK Installer",
				Name = COMPONENT_NDK_NAME,
				Id = COMPONENT_NDK_NAME,
				Url = ndkInstance.FullArchiveURL
			};
		}

		/// <summary>
		/// Builds items from descriptors alone, without per-instance detection, so every descriptor
		/// in the set becomes a new component whether or not something is already installed. Order:
		/// main SDK, components in descriptor order, then the NDK.
		/// </summary>
		public IList<AndroidDownloadItem> GetDownloadItems (InstallationSet installationSet)
		{
			var components = new List<AndroidComponentBase> ();
			foreach (AndroidComponentDescriptorBase desc in globalComponentDescriptors) {
				if (!DescriptorInSet (desc, installationSet))
					continue;
				components.Add (desc.CreateComponent (BaseRepositoryURL, this));
			}

			var ret = new List<AndroidDownloadItem> ();
			if (installationSet.MainSdkUrl != null)
				ret.Add (CreateMainSdkDownloadItem (installationSet));
			ret.AddRange (components.Select (CreateDownloadItem));
			if (ndkInstance != null && NeedsNDKUpdate)
				ret.Add (CreateNdkDownloadItem ());

			return ret.AsReadOnly ();
		}

		/// <summary>
		/// Unlike the descriptor-only overload, the main SDK item is added only when this instance
		/// needs it, and the components come from GetComponentsForSet.
		/// </summary>
		public IList<AndroidDownloadItem> GetDownloadItems (AndroidSdkInstance instance, InstallationSet installationSet)
		{
			List<AndroidComponentBase> components = GetComponentsForSet (instance, installationSet);
			var ret = new List<AndroidDownloadItem> ();

			if (installationSet.MainSdkUrl != null && instance.NeedsMainSDKUpdate)
				ret.Add (CreateMainSdkDownloadItem (installationSet));
			if (components != null && components.Count > 0)
				ret.AddRange (components.Select (CreateDownloadItem));
			if (ndkInstance != null && NeedsNDKUpdate)
				ret.Add (CreateNdkDownloadItem ());

			return ret.AsReadOnly ();
		}

		/// <summary>
		/// Without arguments the format is used as it is, so braces in a plain message are not
		/// parsed as placeholders.
		/// </summary>
		void OnInstallationProgress (string format, params object[] args)
		{
			if (InstallationProgress == null)
				return;

			string message;
			if (format == null)
				message = String.Empty;
			else if (args == null || args.Length == 0)
				message = format;
			else
				message = String.Format (format, args);

			InstallationProgress (this, new InstallationProgressEventArgs { Message = message });
		}

		/// <summary>
		/// Installs essentials, including the main SDK, then each requested platform and its
		/// images, then outdated add-ons, all from one component list, so a component installed
		/// earlier is marked completed and skipped later. The NDK installs even when no SDK
		/// components are selected.
		/// </summary>
		public void Install (AndroidSdkInstance instance, InstallationSet installationSet)
		{
			if (instance == null)
				throw new ArgumentNullException ("instance");
			if (installationSet == null)
				throw new ArgumentNullException ("installationSet");

			List<AndroidComponentBase> components = GetComponentsForSet (instance, installationSet);
			if (components != null && components.Count > 0) {
				InstallEssentials (components, instance, installationSet);

				if (installationSet.Platforms != null && installationSet.Platforms.Count > 0) {
					foreach (InstallationSetPlatform platform in installationSet.Platforms) {
						InstallPlatformAPI (components, instance, platform.ApiLevel);
						if (platform.SystemImages == null || platform.SystemImages.Count == 0)
							continue;

						foreach (SystemImageSpec sis in platform.SystemImages)
							InstallSystemImage (components, instance, platform.ApiLevel, sis);
					}
				}

				// Keeps only outdated add-ons, once each, in their order in the list.
				var addons = new List<AndroidComponentAddon> ();
				foreach (AndroidComponentAddon addon in components.OfType<AndroidComponentAddon> ()) {
					if (addon == null || !addon.NeedsUpdate || addons.Contains (addon))
						continue;
					addons.Add (addon);
				}
				InstallComponents (addons, instance);
			}

			if (ndkInstance == null || !NeedsNDKUpdate)
				return;

			InstallNDK ();
		}

		public void InstallEssentials (AndroidSdkInstance instance, InstallationSet installationSet)
		{
			if (instance == null)
				throw new ArgumentNullException ("instance");
			if (installationSet == null)
				throw new ArgumentNullException ("installationSet");

			InstallEssentials (GetComponentsForSet (instance, installationSet).ToList (), instance, installationSet);
		}

		/// <summary>
		/// The main SDK archive must have been downloaded under COMPONENT_MAIN_SDK_NAME and is
		/// installed before the essential components; a missing archive throws before any component
		/// is touched.
		/// </summary>
		void InstallEssentials (List<AndroidComponentBase> components, AndroidSdkInstance instance, InstallationSet installationSet)
		{
			if (components == null || components.Count == 0)
				return;

			if (instance.NeedsMainSDKUpdate) {
				string archivePath = CommonUtilities.Helpers.GetPathForNamedDownload (COMPONENT_MAIN_SDK_NAME).SafeTrim ();
				if (!String.IsNullOrEmpty (archivePath))
					InstallMainSdk (archivePath, instance.Path);
				else
					throw new InvalidOperationException ("Main Android SDK component installation requested but archive not found.");
			}

			InstallComponents (components.Where (c => c.IsEssential).ToList (), instance, "Installing essential components");
		}

		/// <summary>
		/// Selects from every outdated platform of the instance, not from an installation set.
		/// </summary>
		public void InstallPlatformAPI (AndroidSdkInstance instance, string apiLevel)
		{
			if (instance == null)
				throw new ArgumentNullException ("instance");

			apiLevel = apiLevel.SafeTrim ();
			if (String.IsNullOrEmpty (apiLevel))
				throw new ArgumentException ("must not be null, empty or all white space", "apiLevel");

			InstallPlatformAPI (GetComponents<AndroidComponentPlatform> (instance, null, true).ToList<AndroidComponentBase> (), instance, apiLevel);
		}

		void InstallPlatformAPI (List<AndroidComponentBase> components, AndroidSdkInstance instance, string apiLevel)
		{
			if (components == null || components.Count == 0)
				return;

			// API levels are compared here with case-sensitive ordinal comparison, unlike the
			// case-insensitive matching used when building the set.
			InstallComponents (components.OfType<AndroidComponentPlatform> ()
					   .Where (c => String.Compare (apiLevel, c.ApiLevel, StringComparison.Ordinal) == 0)
					   .ToList (), instance);
		}

		public void InstallSystemImage (AndroidSdkInstance instance, string apiLevel, SystemImageSpec sis)
		{
			if (instance == null)
				throw new ArgumentNullException ("instance");

			apiLevel = apiLevel.SafeTrim ();
			if (String.IsNullOrEmpty (apiLevel))
				throw new ArgumentException ("must not be null, empty or all white space", "apiLevel");

			// Components are first narrowed by ABI and tag; the overload below then narrows them
			// by API level.
			InstallSystemImage (GetComponents<AndroidComponentSystemImage> (instance, null, true)
					    .Where (c => SystemImageMatchesSpec (c, sis))
					    .ToList<AndroidComponentBase> (), instance, apiLevel, sis);
		}

		void InstallSystemImage (List<AndroidComponentBase> components, AndroidSdkInstance instance, string apiLevel, SystemImageSpec sis)
		{
			if (components == null || components.Count == 0)
				return;

			InstallComponents (components.OfType<AndroidComponentSystemImage> ()
				.Where (c => String.Compare (apiLevel, c.ApiLevel, StringComparison.Ordinal) == 0)
				.ToList (), instance);
		}

		/// <summary>
		/// Every identifying value is trimmed and must be non-empty, and the five must match an
		/// outdated add-on exactly for anything to install.
		/// </summary>
		public void InstallAddon (AndroidSdkInstance instance, string apiLevel, string nameId, string nameDisplay, string vendorId, string vendorDisplay)
		{
			if (instance == null)
				throw new ArgumentNullException ("instance");

			apiLevel = apiLevel == null ? null : apiLevel.Trim ();
			if (String.IsNullOrEmpty (apiLevel))
				throw new ArgumentException ("Must contain a valid API level", "apiLevel");

			nameId = nameId == null ? null : nameId.Trim ();
			if (String.IsNullOrEmpty (nameId))
				throw new ArgumentException ("Must contain a valid addon name ID", "nameId");

			nameDisplay = nameDisplay == null ? null : nameDisplay.Trim ();
			if (String.IsNullOrEmpty (nameDisplay))
				throw new ArgumentException ("Must contain a valid addon name", "nameDisplay");

			vendorId = vendorId == null ? null : vendorId.Trim ();
			if (String.IsNullOrEmpty (vendorId))
				throw new ArgumentException ("Must contain a valid addon vendor ID", "vendorId");

			vendorDisplay = vendorDisplay == null ? null : vendorDisplay.Trim ();
			if (String.IsNullOrEmpty (vendorDisplay))
				throw new ArgumentException ("Must contain a valid addon vendor name", "vendorDisplay");

			InstallAddon (GetComponents<AndroidComponentAddon> (instance, null, true).ToList<AndroidComponentBase> (), instance, apiLevel, nameId, nameDisplay, vendorId, vendorDisplay);
		}

		void InstallAddon (List<AndroidComponentBase> components, AndroidSdkInstance instance, string apiLevel, string nameId, string nameDisplay, string vendorId, string vendorDisplay)
		{
			if (components == null || components.Count == 0)
				return;

			InstallComponents (components.OfType<AndroidComponentAddon> ()
					   .Where (c => AddonMatches (c, apiLevel, nameDisplay, nameId, vendorDisplay, vendorId))
					   .ToList (), instance);
		}

		/// <summary>
		/// The progress message is raised once for the batch, and only when a format is given; each
		/// component then reports its own progress.
		/// </summary>
		void InstallComponents<T> (List<T> components, AndroidSdkInstance instance, string progressMessageFormat = null, params object[] args) where T : AndroidComponentBase
		{
			if (components == null || components.Count == 0)
				return;

			if (!String.IsNullOrEmpty (progressMessageFormat))
				OnInstallationProgress (progressMessageFormat, args);

			foreach (T component in components)
				InstallComponent (component, instance);
		}

		/// <summary>
		/// Skips components already installed in this run. The archive path comes from the helpers
		/// by component name and must exist on disk. A failure is rethrown unless IgnoreFailure is
		/// set; an ignored failure leaves InstallationCompleted false, so a later call tries again.
		/// </summary>
		void InstallComponent (AndroidComponentBase component, AndroidSdkInstance instance)
		{
			if (component == null || component.InstallationCompleted)
				return;

			string archivePath = CommonUtilities.Helpers.GetPathForNamedDownload (component.Name).SafeTrim ();
			if (String.IsNullOrEmpty (archivePath))
				throw new InvalidOperationException (String.Format ("Android SDK component '{0}' wasn't downloaded properly, no matching archive path found", component.Name));

			if (!File.Exists (archivePath))
				throw new InvalidOperationException (String.Format ("Android SDK component '{0}' archive {1} does not exist", component.Name, archivePath));

			OnInstallationProgress ("Installing {0}", component.Description);
			try {
				Logger.Info ("Installing component: {0} (\"{1}\")", component.Name, component.Description);
				component.Install (archivePath, instance.Path);
				component.InstallationCompleted = true;
			} catch (Exception ex) {
				Logger.Exception (String.Format ("Installation of Android SDK component '{0}' failed with exception.", component.Name), ex);
				if (component.IgnoreFailure)
					Logger.Info ("Ignoring exception for component '{0}' - it is not critical to development.", component.Name);
				else
					throw;
			}
		}

		/// <summary>
		/// Does nothing unless Discover found an NDK needing an update; the archive is looked up
		/// under COMPONENT_NDK_NAME and no destination path is passed to the component.
		/// </summary>
		public void InstallNDK ()
		{
			if (!NeedsNDKUpdate || ndkInstance == null)
				return;

			string archivePath = CommonUtilities.Helpers.GetPathForNamedDownload (COMPONENT_NDK_NAME).SafeTrim ();
			if (String.IsNullOrEmpty (archivePath))
				throw new InvalidOperationException ("Android NDK wasn't downloaded properly, no matching archive path found");

			if (!File.Exists (archivePath))
				throw new InvalidOperationException (String.Format ("Android NDK archive {0} does not exist", archivePath));

			Logger.Info ("Instaling Android NDK r{0}{1}", ndkInstance.Version, ndkInstance.VersionTag);
			try {
				OnInstallationProgress ("Installing Android NDK (please be patient)");
				ndkInstance.Install (archivePath, null);
			} catch (Exception ex) {
				Logger.Exception ("Installation of Android NDK failed with exception.", ex);
				if (ndkInstance.IgnoreFailure)
					Logger.Info ("Ignoring exception for Android NDK - it is not critical to development.");
				else
					throw;
			}
		}

		/// <summary>
		/// Windows accepts a self-extracting .exe or a .zip; other platforms accept only .zip.
		/// Example: an .exe archive on Mac throws "Unknown archive type".
		/// </summary>
		void InstallMainSdk (string archivePath, string destinationPath)
		{
			string installedPath = destinationPath;
			string extension = Path.GetExtension (archivePath);

			if (AndroidSDKContext.Instance.Platform == AndroidSDKPlatform.Windows && String.Compare (extension, ".exe", StringComparison.OrdinalIgnoreCase) == 0) {
				installedPath = InstallMainSdkFromExe (archivePath, destinationPath, true);
				if (!String.IsNullOrEmpty (installedPath))
					Logger.Info ("Official Android SDK has been installed to {0}.", installedPath);
			} else if (String.Compare (extension, ".zip", StringComparison.OrdinalIgnoreCase) == 0)
				InstallMainSdkFromZip (archivePath, destinationPath);
			else
				throw new InvalidOperationException ("Unknown archive type for main Android SDK");
		}

		static void InstallMainSdkFromZip (string archivePath, string destinationPath)
		{
			if (!AndroidUtilities.InstallArchive (COMPONENT_MAIN_SDK_NAME, archivePath, true, destinationPath, new string [0]))
				throw new InvalidOperationException ("Android SDK main archive installation failed");
		}

		/// <summary>
		/// Runs the installer silently with "/S"; the "runas" verb asks for elevation, which needs
		/// UseShellExecute true. Any failure, including a non-zero exit code or a refused
		/// elevation, surfaces as InvalidOperationException.
		/// </summary>
		string InstallMainSdkFromExe (string sfxPath, string destinationPath, bool needsAdminRights = true)
		{
			Logger.Info ("Installing main Android SDK using the official installer.");
			try {
				var psi = new ProcessStartInfo {
					FileName = CommonUtilities.GetShortPath (sfxPath),
					Arguments = "/S",
					CreateNoWindow = true,
					UseShellExecute = true
				};
				if (needsAdminRights)
					psi.Verb = "runas";

				OnInstallationProgress ("Running Android SDK self-executable installer, it may take a minute");
				Process process = Process.Start (psi);
				process.WaitForExit ();
				if (process.ExitCode != 0) {
					Logger.Error ("Android SDK sfx installation exited with error code: {0}", process.ExitCode);
					throw new InvalidOperationException ("Android SDK installation failed. See the log file for more information.");
				}
			} catch (Exception ex) {
				throw new InvalidOperationException ("Android SDK installation failed. See the log file for more information.", ex);
			}

			// The installed location is read back from the registry; null is returned when the
			// value is missing or the directory does not exist.
			string sdkPath = CommonUtilities.Helpers.GetRegistryKeyValue ("SOFTWARE\\Android SDK Tools", "Path", true).SafeTrim ();
			if (!String.IsNullOrEmpty (sdkPath) && Directory.Exists (sdkPath))
				return sdkPath;

			return null;
		}

		/// <summary>
		/// Creates a fresh component for each global descriptor and detects it against this SDK
		/// path, so instances never share component objects. It then reads the tools revision and
		/// checks the core tool files to set NeedsMainSDKUpdate.
		/// </summary>
		void DetectSdkComponents (AndroidSdkInstance sdkInstance, Version mainSdkVersion)
		{
			if (String.IsNullOrEmpty (sdkInstance.Path))
				throw new InvalidOperationException ("Internal error: Android SDK instance without associated path");

			Logger.Debug ("Detecting Android SDK in '{0}'", sdkInstance.Path);
			var components = new List<AndroidComponentBase> ();
			foreach (AndroidComponentDescriptorBase desc in globalComponentDescriptors) {
				AndroidComponentBase component = desc.CreateComponent (BaseRepositoryURL, this);
				component.PerformDetection (sdkInstance.Path);
				components.Add (component);
			}
			sdkInstance.Components = components;

			string propsPath = Path.Combine (sdkInstance.Path, "tools", "source.properties");
			JavaProperties props = AndroidUtilities.ReadAndroidProperties (propsPath);
			Version version;
			string versionString;
			// Without a readable Pkg.Revision in tools/source.properties the SDK counts as r0 and
			// needing a main SDK update, and the core-file check is skipped.
			if (!AndroidExtensions.GetPkgRevision (props, out versionString, out version, null)) {
				sdkInstance.Version = new Version (0, 0, 0, 0);
				sdkInstance.VersionString = "r0";
				sdkInstance.NeedsMainSDKUpdate = true;
				Logger.Info ("Could not retrieve Pkg.Revision from {0}, r0 assumed", propsPath);
				return;
			}

			sdkInstance.VersionString = "r" + versionString;
			sdkInstance.Version = version;
			sdkInstance.NeedsMainSDKUpdate = version < mainSdkVersion;

			List<string> coreFiles;
			// The core files differ per platform: Windows looks for .bat and .exe names, Linux and
			// Mac for plain executables.
			switch (AndroidSDKContext.Instance.Platform) {
				case AndroidSDKPlatform.Linux:
				case AndroidSDKPlatform.Mac:
					coreFiles = new List<string> {
						Path.Combine ("tools", "android"),
						Path.Combine ("tools", "mksdcard"),
						Path.Combine ("tools", "emulator")
					};
					break;

				case AndroidSDKPlatform.Windows:
					coreFiles = new List<string> {
						Path.Combine ("tools", "android.bat"),
						Path.Combine ("tools", "mksdcard.exe"),
						Path.Combine ("tools", "emulator.exe")
					};
					break;

				default:
					throw new InvalidOperationException ("Unsupported platform");
			}

			double percentPresent;
			bool exists = AndroidUtilities.CheckWhetherFilesExist (sdkInstance.Path, "Android SDK Core", coreFiles, out percentPresent);
			// Any missing core file marks the instance for a main SDK update; all files present
			// leave the flag as the tools revision set it.
			if (!exists || percentPresent < 100d) {
				if (exists)
					Logger.Info ("'Android SDK Core' has less than 100% of its files on disk. Update is necessary.");
				sdkInstance.NeedsMainSDKUpdate = true;
			}
		}

		/// <summary>
		/// Strips a leading byte order mark and sets XmlResolver to null so no external entities or
		/// DTDs are fetched while loading. With initializeNamespace, each root attribute is
		/// registered under the part after its colon, so xmlns:sdk makes the "sdk" prefix usable in
		/// XPath queries.
		/// </summary>
		static XmlDocument LoadXML (string xml, string documentName, bool initializeNamespace, out XmlNamespaceManager nsmgr)
		{
			if (xml.StartsWith (utf8BOM, StringComparison.Ordinal))
				xml = xml.Remove (0, utf8BOM.Length);

			var doc = new XmlDocument ();
			doc.XmlResolver = null;
			doc.LoadXml (xml);
			nsmgr = new XmlNamespaceManager (doc.NameTable);

			if (initializeNamespace) {
				XmlElement root = doc.DocumentElement;
				if (root.Attributes != null) {
					foreach (XmlAttribute attr in root.Attributes) {
						if (attr == null || String.IsNullOrEmpty (attr.Name))
							continue;

						string nsName = GetXMLNamespaceName (attr.Name);
						if (String.IsNullOrEmpty (nsName))
							continue;

						Logger.Debug ("Adding {0} XML namespace '{1}' == '{2}'", documentName, nsName, attr.Value);
						nsmgr.AddNamespace (nsName, attr.Value);
					}
				}
			}

			return doc;
		}

		/// <summary>
		/// Keeps everything up to and including the last slash, so a URL ending in /dir/list.xml
		/// becomes the same URL ending in /dir/, against which relative archive paths resolve.
		/// </summary>
		static Uri GetBaseURL (Uri fullURL)
		{
			string url = fullURL.ToString ();
			int idx = url.LastIndexOf ('/');
			if (idx >= 0)
				return new Uri (url.Substring (0, idx + 1), UriKind.Absolute);

			return fullURL;
		}

		/// <summary>
		/// Each system-image site is downloaded and parsed into the same descriptor list. Relative
		/// site URLs resolve against baseURL. A site without a URL or with a malformed one is
		/// skipped with a warning, but any failed download or parse aborts the whole list.
		/// </summary>
		bool ParseAddonsList (string addonsList, Uri baseURL, ref List<AndroidComponentDescriptorBase> componentDescriptors)
		{
			if (String.IsNullOrEmpty (addonsList)) {
				Logger.Error ("Empty Android add-ons list");
				return false;
			}

			XmlNamespaceManager nsmgr;
			XmlDocument doc = LoadXML (addonsList, "Android add-ons list", true, out nsmgr);
			XmlNodeList sites = doc.DocumentElement.SelectNodes ("./sdk:sys-img-site", nsmgr);
			if (sites == null || sites.Count == 0) {
				Logger.Error ("No system image sites defined in add-ons list");
				return false;
			}

			foreach (XmlNode node in sites) {
				var site = node as XmlElement;
				if (site == null)
					continue;

				string name = site.GetChildValue ("sdk:name").SafeTrim ();
				if (String.IsNullOrEmpty (name))
					name = "unnamed";

				string url = site.GetChildValue ("sdk:url").SafeTrim ();
				if (String.IsNullOrEmpty (url)) {
					Logger.Warning ("Add-on '{0}' has no associated URL", name);
					continue;
				}

				Uri siteURL;
				if (!Uri.TryCreate (url, UriKind.RelativeOrAbsolute, out siteURL)) {
					Logger.Warning ("Android SDK Add-On URL '{0}' has invalid format and will be ignored", url);
					continue;
				}

				if (!siteURL.IsAbsoluteUri)
					siteURL = new Uri (baseURL, siteURL);

				string manifest;
				if (!CommonUtilities.Helpers.DownloadToString (siteURL, out manifest))
					return false;

				Logger.Debug ("Parsing the '{0}' manifest", name);
				if (!ParseGoogleSystemImageManifest (manifest, GetBaseURL (siteURL), ref componentDescriptors)) {
					Logger.Error ("Unable to parse system image manifest");
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Licences are loaded before the emptiness check, so even a childless manifest contributes
		/// licences. emptyDocumentOK lets add-on sites with no children pass. Descriptors are
		/// appended, never replaced, and elements CreateDescriptor returns null for are skipped.
		/// </summary>
		bool ParseManifest (string manifest, string name, bool emptyDocumentOK, bool initializeNamespace, Uri baseURL, ref List<AndroidComponentDescriptorBase> componentDescriptors, out XmlNamespaceManager nsmgr)
		{
			nsmgr = null;
			if (String.IsNullOrEmpty (manifest)) {
				Logger.Error ("Empty Android SDK manifest");
				return false;
			}

			androidManifest = LoadXML (manifest, name, initializeNamespace, out nsmgr);
			XmlElement root = androidManifest.DocumentElement;
			LoadLicenses (root);

			if (root.ChildNodes == null || root.ChildNodes.Count == 0) {
				if (emptyDocumentOK)
					return true;
				Logger.Error ("{0} manifest is empty", name);
				return false;
			}

			if (componentDescriptors == null)
				componentDescriptors = new List<AndroidComponentDescriptorBase> ();

			foreach (XmlNode node in root.ChildNodes) {
				var element = node as XmlElement;
				if (element == null)
					continue;

				AndroidComponentDescriptorBase desc = AndroidComponentDescriptorBase.CreateDescriptor (element, nsmgr, baseURL, XamarinMode);
				if (desc == null)
					continue;

				componentDescriptors.Add (desc);
			}

			return true;
		}

		bool ParseGoogleSystemImageManifest (string manifest, Uri baseURL, ref List<AndroidComponentDescriptorBase> componentDescriptors)
		{
			XmlNamespaceManager nsmgr;
			return ParseManifest (manifest, "Android add-on repository", true, true, baseURL, ref componentDescriptors, out nsmgr);
		}

		bool ParseGoogleAndroidManifest (string manifest, Uri baseURL, ref List<AndroidComponentDescriptorBase> componentDescriptors)
		{
			// Passing globalNsmgr as the out argument makes the main manifest's namespace manager
			// the one later licence queries use.
			return ParseManifest (manifest, "Android main repository", false, true, baseURL, ref componentDescriptors, out globalNsmgr);
		}

		bool ParseXamarinAndroidManifest (string manifest, ref List<AndroidComponentDescriptorBase> componentDescriptors)
		{
			// The vendor manifest's archive URLs resolve against the directory of
			// RepositoryManifestURL, and no namespaces are registered because its queries use
			// unprefixed names.
			return ParseManifest (manifest, "Xamarin Android SDK manifest", false, false, GetBaseURL (RepositoryManifestURL), ref componentDescriptors, out globalNsmgr);
		}

		void LoadLicenses (XmlElement root)
		{
			// Only the Google query uses a prefix, which needs "sdk" registered in globalNsmgr;
			// licences without an id or with an id already stored are skipped.
			XmlNodeList nodes = root.SelectNodes (XamarinMode ? "licenses/license" : "sdk:license", globalNsmgr);
			if (nodes == null || nodes.Count == 0)
				return;

			if (licenses == null)
				licenses = new Dictionary<string, string> (StringComparer.OrdinalIgnoreCase);

			foreach (XmlNode node in nodes) {
				var license = node as XmlElement;
				if (license == null)
					continue;

				string id;
				if (!license.GetAttributeValue<string> ("id", out id))
					continue;

				id = id.SafeTrim ();
				if (String.IsNullOrEmpty (id) || licenses.ContainsKey (id))
					continue;

				licenses [id] = license.InnerText;
			}
		}

		/// <summary>
		/// Example: "xmlns:sdk" gives "sdk"; a name without a colon is returned whole.
		/// </summary>
		static string GetXMLNamespaceName (string xmlns)
		{
			xmlns = xmlns.SafeTrim ();
			if (String.IsNullOrEmpty (xmlns))
				return String.Empty;

			int colon;
			if ((colon = xmlns.IndexOf (':')) < 0)
				return xmlns;

			return xmlns.Substring (colon + 1);
		}

		/// <summary>
		/// In XamarinMode nothing is built, because RepositoryManifestURL then returns
		/// XamarinManifestURL. With defaults, repository-12.xml and addons_list-2.xml are resolved
		/// against the base URL; Uri resolution replaces the last segment when the base lacks a
		/// trailing slash.
		/// </summary>
		void ResetURIs ()
		{
			if (XamarinMode)
				return;

			var baseUri = new Uri (BaseRepositoryURL);
			RepositoryManifestURL = new Uri (baseUri, String.Format (GoogleRepositoryManifestNameFormat, GoogleRepositoryVersionNumberStart));
			GoogleAddonsListURL = new Uri (baseUri, GoogleAddonsListName);
		}

		/// <summary>
		/// Strings are trimmed and blanks are stored as null, so the getter falls back to the
		/// default; other types are stored as they are. Every change rebuilds the derived URLs.
		/// </summary>
		void SetURIComponent<T> (T value, ref T field) where T : class
		{
			if (typeof (T) == typeof (string)) {
				string s = (value as string).SafeTrim ();
				if (!String.IsNullOrEmpty (s))
					field = s as T;
				else
					field = null;
			} else
				field = value;

			ResetURIs ();
		}

		/// <summary>
		/// For strings an empty value also counts as unset; other types fall back only when null.
		/// </summary>
		static T GetURIComponent<T> (T field, T defaultValue) where T : class
		{
			if (typeof (T) == typeof (string))
				return String.IsNullOrEmpty (field as string) ? defaultValue : field;

			return field ?? defaultValue;
		}
	}
}
