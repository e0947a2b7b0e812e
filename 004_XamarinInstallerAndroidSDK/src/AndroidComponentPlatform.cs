/*
 * Installs one Android platform package into platforms/<name> under the SDK root and decides
 * whether an installed copy needs replacing. Init copies the version, tag, API level, code name,
 * minimum tools revision and layout library data from the descriptor, then derives the android.jar
 * existence check from the folder name. Detect reads the installed source.properties and compares
 * platform version, then version tag, then package revision. Install unpacks the archive, then
 * UpdateSourceProperties writes a fresh source.properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Kajabity.Tools.Java;
using Xamarin.Installer.Common;
using Xamarin.AndroidTools;
using AndroidExtensions = Xamarin.AndroidTools.Extensions;
using IOPath = System.IO.Path;

namespace Xamarin.Installer.AndroidSDK
{
	class AndroidComponentPlatform : AndroidComponentBase
	{
		public Version Version { get; private set; }
		public string VersionTag { get; private set; }
		public string ApiLevel { get; private set; }
		public string CodeName { get; private set; }
		public uint MinToolsRev { get; private set; }
		public AndroidLayoutlibSpec Layoutlib { get; private set; }

		/// <summary>
		/// The code name, when set, replaces the API level, e.g. API level "23" gives "android-23"
		/// but a code name "N" gives "android-N". This folder name is used for install, detection
		/// and metadata.
		/// </summary>
		public override string Name {
			get { return String.Format ("android-{0}", String.IsNullOrEmpty (CodeName) ? ApiLevel : CodeName); }
		}

		public override string OS {
			get {
				return AndroidUtilities.GetPlatformOS ();
			}
		}

		internal AndroidComponentPlatform (AndroidSDKInstaller installer)
			: base (installer)
		{
		}

		internal override void Init (AndroidComponentDescriptorBase descriptor, Uri repositoryUrl)
		{
			base.Init (descriptor, repositoryUrl);

			var platformDesc = descriptor as AndroidPlatformDescriptor;
			if (platformDesc == null)
				throw new InvalidOperationException ("Unexpected descriptor type");

			Version = platformDesc.Version;
			VersionTag = platformDesc.VersionTag;
			ApiLevel = platformDesc.ApiLevel;
			MinToolsRev = platformDesc.MinToolsRev;

			CodeName = platformDesc.CodeName;
			Layoutlib = platformDesc.Layoutlib;

			// Name depends on ApiLevel and CodeName, so this path can only be built after they are
			// assigned above.
			ExistenceCheckPaths = new List <string> {
				IOPath.Combine("platforms", Name, "android.jar"),
			};
		}

		internal override void Install (string archivePath, string androidSdkRoot)
		{
			Logger.Info ("Installing Android SDK Platform API level {0} component", ApiLevel);
			bool fail = false;
			Exception installException = null;

			try {
				if (!DoInstall (archivePath, androidSdkRoot, "platforms", Name)) {
					Logger.Error ("Android SDK Platform API level {0} component failed to install.", ApiLevel);
					fail = true;
				} else
					UpdateSourceProperties (androidSdkRoot);
			} catch (Exception ex) {
				Logger.Exception ("Failed to install Android SDK Platform API level {0} component. Exception was thrown.", ex, ApiLevel);
				fail = true;
				installException = ex;
			}

			if (fail)
				throw new InvalidOperationException (Properties.Resources.ComponentInstallationFailed, installException);
		}

		/// <summary>
		/// Starts from "absent, needs update", so every early return before Present is set leaves
		/// that state. A higher installed platform version means no update, and a lower one means
		/// an update. At an equal version, a tag of ours that sorts after the installed tag, or an
		/// empty installed tag, forces an update; otherwise the package revision decides.
		/// </summary>
		protected override bool Detect (string androidSdkRoot)
		{
			Present = false;
			NeedsUpdate = true;
			if (String.IsNullOrEmpty (androidSdkRoot))
				return true;

			JavaProperties props = AndroidUtilities.ReadAndroidProperties (IOPath.Combine (androidSdkRoot, "platforms", Name, "source.properties"));
			string rev;
			Version installedVersion;
			if (!AndroidExtensions.GetPkgRevision (props, out rev, out installedVersion, Name))
				return true;

			string platformVersion;
			if (!props.GetProperty ("Platform.Version", out platformVersion) || String.IsNullOrEmpty (platformVersion))
				return true;

			Present = true;
			Version version;
			string installedVersionTag;

			// Unparsable text, or a result with neither a version nor a tag, leaves NeedsUpdate
			// true while Present stays true.
			if (!AndroidUtilities.ParsePlatformVersion (platformVersion, out version, out installedVersionTag) || (version == null && String.IsNullOrEmpty (installedVersionTag))) {
				Logger.Info ("Unable to parse valid version from '{0}' for Platform API level {1} component. Will install unconditionally.", platformVersion, ApiLevel);
				return true;
			}

			// When only a tag could be parsed, the tag comparison alone decides.
			if (version == null)
				return SetNeedsUpdateForDetect (IsNewerVersionTag (installedVersionTag));

			if (Version < version)
				return SetNeedsUpdateForDetect (false);

			if (Version > version)
				return SetNeedsUpdateForDetect (true);

			if (!String.IsNullOrEmpty (VersionTag) && IsNewerVersionTag (installedVersionTag))
				return SetNeedsUpdateForDetect (true);

			return SetNeedsUpdateForDetect (AndroidExtensions.TryParseAsAndroidVersion (Revision, true) > installedVersion);
		}

		/// <summary>
		/// A missing tag on either side counts as newer and gives true. Otherwise the comparison is
		/// ordinal, e.g. our "rc2" against an installed "rc1" is newer.
		/// </summary>
		bool IsNewerVersionTag (string installedVersionTag)
		{
			if (String.IsNullOrEmpty (VersionTag) || String.IsNullOrEmpty (installedVersionTag))
				return true;
			return String.Compare (VersionTag, installedVersionTag, StringComparison.Ordinal) > 0;
		}

		/// <summary>
		/// Builds the properties from scratch rather than merging with an existing file. OS is
		/// written upper-cased under both Archive.Os and Archive.HostOs. The code name and layout
		/// library values are written only when present.
		/// </summary>
		protected override void UpdateSourceProperties (string targetBasePath)
		{
			JavaProperties props = new JavaProperties ();

			// Required
			props.SetProperty ("Pkg.Desc", Description);
			props.SetProperty ("Archive.Arch", Arch.ToUpperInvariant ());
			props.SetProperty ("Platform.Version", Version.ToString ());
			props.SetProperty ("Platform.MinToolsRev", MinToolsRev.ToString ());
			props.SetProperty ("Archive.Os", OS.ToUpperInvariant ());

			// Optional
			props.SetProperty ("Archive.HostOs", OS.ToUpperInvariant ());
			SaveUrlInProperties (props, DescriptionUrl, "Pkg.DescUrl");
			SaveUrlInProperties (props, RepositoryUrl, "Pkg.SourceUrl");
			SaveLicenseInProperties (props);
			props.SetProperty ("Pkg.Revision", Revision);

			// Platform-specific
			props.SetProperty ("AndroidVersion.ApiLevel", ApiLevel);
			if (!String.IsNullOrEmpty (CodeName))
				props.SetProperty ("AndroidVersion.CodeName", CodeName);

			if (Layoutlib != null) {
				if (Layoutlib.Api != null)
					props.SetProperty ("Layoutlib.Api", Layoutlib.Api.Value.ToString ());
				if (Layoutlib.Revision != null)
					props.SetProperty ("Layoutlib.Revision", Layoutlib.Revision.Value.ToString ());
			}
			SaveProperties (props, targetBasePath, "platforms", Name);
		}
	}
}
