/*
 * Describes vendor add-on packages read from either of two XML catalogue formats and installs them
 * under the SDK root. The descriptor fills its fields from attributes in one format or from
 * namespaced child elements in the other, and the component's Init copies those fields and derives
 * the install folder, so Init has to run before Detect or Install. Detect compares the installed
 * source.properties with the catalogue values, and Install unpacks the archive and then rewrites
 * source.properties from manifest.ini and the component's own values. Plain dependency data and
 * two platform and ABI enums follow.
 */
using System;
using System.IO;
using System.Xml;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Versioning;

using Kajabity.Tools.Java;

using Xamarin.Installer.Common;
using Xamarin.AndroidTools;
using AndroidExtensions = Xamarin.AndroidTools.Extensions;
using Xamarin.Installer.AndroidSDK.Properties;
namespace Xamarin.Installer.AndroidSDK {
	[AndroidComponent ("sdk:add-on", "addon", typeof (AndroidComponentAddon))]
	class AndroidAddonDescriptor : AndroidComponentDescriptorBase
	{
		/// <summary>
		/// Cached by GetInternalName; the first call fixes it, so it reflects the fields as they
		/// stood then.
		/// </summary>
		string internalName;

		public AndroidAddonDescriptor (Type componentType, Uri baseURL, bool xamarinMode)
			: base (componentType, baseURL, xamarinMode)
		{
		}

		public string ApiLevel { get; private set; }
		public string NameId { get; private set; }
		public string NameDisplay { get; private set; }
		public string VendorId { get; private set; }
		public string VendorDisplay { get; private set; }
		public List<string> Libraries { get; private set; }

		/// <summary>
		/// Attribute-based format: only "api" is required and "name-id" falls back to an empty
		/// string. Libraries come from the "name" attribute of each libraries/library element.
		/// </summary>
		protected override void RetrieveInformationXamarin (XmlElement element, XmlNamespaceManager nsmgr)
		{
			base.RetrieveInformationXamarin (element, nsmgr);

			ApiLevel = GetAttributeWithDefault<string> (element, nsmgr, "api", null, required: true);
			NameId = GetAttributeWithDefault<string> (element, nsmgr, "name-id", String.Empty);
			NameDisplay = GetAttributeWithDefault<string> (element, nsmgr, "name-display");
			VendorId = GetAttributeWithDefault<string> (element, nsmgr, "vendor-id");
			VendorDisplay = GetAttributeWithDefault<string> (element, nsmgr, "vendor-display");

			XmlNodeList libs = element.SelectNodes ("libraries/library", nsmgr);
			// With no library entries, Libraries stays null rather than empty.
			if ((libs?.Count ?? 0) == 0)
				return;
			
			foreach (XmlNode node in libs) {
				var el = node as XmlElement;
				if (el == null)
					continue;
				AddLibrary (GetAttributeWithDefault<string> (el, nsmgr, "name")?.Trim ());
			}
		}

		/// <summary>
		/// Element-based format: values are child elements in the sdk namespace, vendor values sit
		/// under sdk:add-on, and a missing name-id becomes "default".
		/// </summary>
		protected override void RetrieveInformationGoogle (XmlElement element, XmlNamespaceManager nsmgr)
		{
			base.RetrieveInformationGoogle (element, nsmgr);

			ApiLevel = GetChildWithDefault (element, nsmgr, "sdk:api-level", String.Empty);
			NameId = GetChildWithDefault (element, nsmgr, "sdk:name-id", "default");
			NameDisplay = GetChildWithDefault (element, nsmgr, "sdk:name-display", String.Empty);
			VendorId = GetChildWithDefault (element, nsmgr, "sdk:add-on/sdk:vendor-id", String.Empty);
			VendorDisplay = GetChildWithDefault (element, nsmgr, "sdk:add-on/sdk:vendor-display", String.Empty);

			XmlNodeList libs = element.SelectNodes ("sdk:libs/sdk:lib", nsmgr);
			if ((libs?.Count ?? 0) == 0)
				return;

			foreach (XmlNode node in libs) {
				var el = node as XmlElement;
				if (el == null)
					continue;
				AddLibrary (GetChildWithDefault (el, nsmgr, "sdk:name", String.Empty)?.Trim ());
			}
		}

		/// <summary>
		/// Blank names are dropped and the list is created on first use, so Libraries is null until
		/// a real name arrives. Duplicate names are kept.
		/// </summary>
		void AddLibrary (string name)
		{
			if (String.IsNullOrEmpty (name))
				return;

			if (Libraries == null)
				Libraries = new List<string> ();
			Libraries.Add (name);
		}

		/// <summary>
		/// Joins all six parts with dashes, empty parts included, e.g. vendor "acme", "Acme", name
		/// "maps", "Maps", api "23" gives "addon-acme-Acme-maps-Maps-23".
		/// </summary>
		protected override string GetInternalName ()
		{
			if (String.IsNullOrEmpty (internalName))
				internalName = String.Join ("-", new[] { "addon", VendorId, VendorDisplay, NameId, NameDisplay, ApiLevel });
			return internalName;
		}
	}
	class AndroidComponentAddon : AndroidComponentBase
	{
		/// <summary>
		/// Maps a manifest.ini key to a source.properties key, with a fallback taken from the
		/// component when the manifest lacks a value.
		/// </summary>
		sealed class ManifestProperty
		{
			public string SourceName;
			public string DestinationName;
			public Func<AndroidComponentAddon, string> DefaultValue;
		}

		static readonly ManifestProperty[] manifest_properties_to_copy = new ManifestProperty[] {
			new ManifestProperty {
				SourceName      = "name",
				DestinationName = "Addon.NameDisplay",
				DefaultValue    = aca => aca.NameDisplay,
			},
			new ManifestProperty {
				SourceName      = "name-id",
				DestinationName = "Addon.NameId",
				DefaultValue    = aca => aca.NameId,
			},
			new ManifestProperty {
				SourceName      = "vendor",
				DestinationName = "Addon.VendorDisplay",
				DefaultValue    = aca => aca.VendorDisplay,
			},
			new ManifestProperty {
				SourceName      = "vendor-id",
				DestinationName = "Addon.VendorId",
				DefaultValue    = aca => aca.VendorId,
			},
			new ManifestProperty {
				SourceName      = "description",
				DestinationName = "Pkg.Desc",
				DefaultValue    = aca => aca.Description,
			},
			new ManifestProperty {
				SourceName      = "api",
				DestinationName = "AndroidVersion.ApiLevel",
				DefaultValue    = aca => aca.ApiLevel,
			},
			new ManifestProperty {
				SourceName      = "revision",
				DestinationName = "Pkg.Revision",
				DefaultValue    = aca => aca.Revision,
			},
		};

		/// <summary>
		/// Install folder relative to the SDK root, set in Init and used by Detect,
		/// UpdateSourceProperties and Install.
		/// </summary>
		string basePath;

		internal AndroidComponentAddon (AndroidSDKInstaller installer)
			: base (installer)
		{
		}

		public string ApiLevel { get; private set; }
		public string NameId { get; private set; }
		public string NameDisplay { get; private set; }
		public string VendorId { get; private set; }
		public string VendorDisplay { get; private set; }
		public List<string> Libraries { get; private set; }

		public override string Name
		{
			get {
				return String.Format (ADDON_COMPONENT_NAME_FORMAT, ApiLevel, VendorId, VendorDisplay, NameId, NameDisplay);
			}
		}

		/// <summary>
		/// Rejects any descriptor that is not an add-on descriptor. Libraries is assigned by
		/// reference, so the component and descriptor share one list.
		/// </summary>
		internal override void Init (AndroidComponentDescriptorBase descriptor, Uri repositoryUrl)
		{
			base.Init (descriptor, repositoryUrl);

			var d = descriptor as AndroidAddonDescriptor;
			if (d == null)
				throw new InvalidOperationException ("Unexpected descriptor type");

			ApiLevel = d.ApiLevel;
			NameId = d.NameId;
			NameDisplay = d.NameDisplay;
			VendorId = d.VendorId;
			VendorDisplay = d.VendorDisplay;
			Libraries = d.Libraries;

			// E.g. NameId "maps", VendorId "acme", ApiLevel "23" gives add-ons/addon-maps-acme-23.
			basePath = Path.Combine ("add-ons", $"addon-{NameId}-{VendorId}-{ApiLevel}");
		}

		protected override bool Detect (string androidSdkRoot)
		{
			// Starts from "absent and needing update"; every early return leaves that state in
			// place.
			Present = false;
			NeedsUpdate = true;

			if (String.IsNullOrEmpty (androidSdkRoot))
				return true; // We definitely need to install it

			string packageRoot = Path.Combine (androidSdkRoot, basePath);
			string sourceProperties = Path.Combine (packageRoot, "source.properties");

			if (!File.Exists (sourceProperties))
				return true;
			
			var properties = AndroidUtilities.ReadAndroidProperties (sourceProperties);
			string revision;
			Version installedVersion;
			if (!properties.GetPkgRevision (out revision, out installedVersion, Name))
				return true;

			// Present becomes true once a revision is read, even if a later identity check fails.
			Present = true;
			string str;
			// A missing or empty stored value counts as a mismatch; comparison is ordinal, so case
			// differences also count.
			if (!properties.GetProperty ("Addon.NameDisplay", out str) || String.IsNullOrEmpty (str) || String.Compare (str, NameDisplay, StringComparison.Ordinal) != 0)
				return true;
			if (!properties.GetProperty ("Addon.NameId", out str) || String.IsNullOrEmpty (str) || String.Compare (str, NameId, StringComparison.Ordinal) != 0)
				return true;
			if (!properties.GetProperty ("Addon.VendorDisplay", out str) || String.IsNullOrEmpty (str) || String.Compare (str, VendorDisplay, StringComparison.Ordinal) != 0)
				return true;
			if (!properties.GetProperty ("Addon.VendorId", out str) || String.IsNullOrEmpty (str) || String.Compare (str, VendorId, StringComparison.Ordinal) != 0)
				return true;

			// Update is wanted only when the catalogue revision is strictly newer, e.g. catalogue
			// "3" against installed 2 passes true, equal revisions pass false.
			return SetNeedsUpdateForDetect (AndroidExtensions.TryParseAsAndroidVersion (Revision, true) > installedVersion);
		}

		protected override void UpdateSourceProperties (string androidSdkRoot)
		{
			string sourceProperties = Path.Combine (androidSdkRoot, basePath, "source.properties");
			var properties = AndroidUtilities.ReadAndroidProperties (sourceProperties);
			string manifestProperties = Path.Combine (androidSdkRoot, basePath, "manifest.ini");
			var manifest = AndroidUtilities.ReadAndroidProperties (manifestProperties);
			// A non-empty manifest value wins over the component's value; when both are empty the
			// key is left as it was in source.properties.
			foreach (ManifestProperty p in manifest_properties_to_copy) {
				string value = null;
				if (manifest.ContainsKey (p.SourceName))
					value = manifest.GetProperty (p.SourceName);

				if (String.IsNullOrEmpty (value))
					value = p.DefaultValue (this);
				
				if (String.IsNullOrEmpty (value))
					continue;

				properties.SetProperty (p.DestinationName, value);
			}

			// Records the source as scheme and server plus the directory holding the archive,
			// dropping the archive's file name.
			string repoBaseURI = Path.GetDirectoryName (FullArchiveURL.AbsolutePath);
			string uri = FullArchiveURL.GetComponents (UriComponents.SchemeAndServer, UriFormat.SafeUnescaped) + repoBaseURI;
			SaveUrlInProperties (properties, new Uri (uri), "Pkg.SourceUrl");
			SaveLicenseInProperties (properties);
			SaveProperties (properties, androidSdkRoot, new [] { basePath });
		}

		internal override void Install (string archivePath, string androidSdkRoot)
		{
			Logger.Info ($"Installing Android SDK AddOn [Vendor = {VendorDisplay} ({VendorId}); Name = {NameDisplay} ({NameId})]");

			// Both an unpack that returns false and any thrown exception end in one
			// InvalidOperationException; the inner exception is null in the first case.
			bool fail = false;
			Exception exception = null;

			try {
				// Properties are written only after a successful unpack, and a failure while
				// writing them is caught the same way.
				if (!DoInstall (archivePath, Path.Combine (androidSdkRoot, basePath))) {
					Logger.Error ($"Android SDK AddOn [Vendor = {VendorDisplay} ({VendorId}); Name = {NameDisplay} ({NameId})]");
					fail = true;
				} else
					UpdateSourceProperties (androidSdkRoot);
			} catch (Exception ex) {
				Logger.Exception ($"Android SDK AddOn [Vendor = {VendorDisplay} ({VendorId}); Name = {NameDisplay} ({NameId})] failed to install", ex);
				fail = true;
				exception = ex;
			}

			if (fail) {
				throw new InvalidOperationException (Resources.ComponentInstallationFailed, exception);
			}
		}
	}

	class AndroidAddonDependencyInfo
	{
		public string ApiLevel { get; set; }
		public string NameId { get; set; }
		public string NameDisplay { get; set; }
		public string VendorId { get; set; }
		public string VendorDisplay { get; set; }
		public bool Unsure { get; set; }
	}
	enum AndroidSDKPlatform {
		Linux,
		Mac,
		Windows,
		Any,
		Unknown,
	}
	/// <summary>
	/// Default aliases X86, so X86_64 continues from X86's value and gets 1.
	/// </summary>
	public enum AndroidSystemImageAbi {
		X86,
		Default = X86,
		X86_64,
		Mips,
		ARMV7a,
		ARM64_8A,
		Any,
	}
}
