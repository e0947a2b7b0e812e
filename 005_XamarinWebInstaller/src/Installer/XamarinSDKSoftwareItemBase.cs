/*
 * Decides whether a mobile SDK extension must be installed or updated. It first checks for
 * required files under /Developer/MonoAndroid and under the xbuild Xamarin directory, then
 * compares an installed version with Info.Version. Subclasses supply the file lists and the
 * directory name, and they supply the installed version by overriding GetExtensionVersion.
 * NeedsUpdate sets NeedsInstall to true before calling Detect, so any early exit from Detect
 * leaves an install requested.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Xml.XPath;
using System.Security.AccessControl;
using Xamarin.Installer.Common;

namespace Xamarin.Web.Installer.Installer {
	public abstract class XamarinSDKSoftwareItemBase : BaseSoftwareItem
	{
		protected abstract string ExtensionName { get; }
		protected abstract string[] ExtensionFiles { get; }
		protected abstract string[] MSBuildFiles { get; }
		protected abstract string MSBuildProductRootDirName { get; }

		protected XamarinSDKSoftwareItemBase ()
		{
		}

		public override bool NeedsUpdate ()
		{
			Log.Info ("Checking whether {0} SDK needs installation/updating", ExtensionName);
			// Set before Detect runs so that every early return in Detect that leaves NeedsInstall
			// untouched counts as needing an install.
			NeedsInstall = true;
			Detect ();
			if (NeedsInstall) {
				CheckIfVsIsRunning ();
				Log.Info ("{0} SDK {1} requires installation.", ExtensionName, Info.Version);
				return NeedsInstall;
			}

			return false;
		}

		protected bool SdkMissing { get; set; }

		protected void CheckIfVsIsRunning ()
		{
		}

		protected virtual bool Detect()
		{
			// SdkMissing stays true on every exit that comes before all extension and build files
			// are found.
			SdkMissing = true;
			string xamarinProductRootDirPath = Path.DirectorySeparatorChar + Path.Combine ("Developer", "MonoAndroid");
			if (String.IsNullOrEmpty (xamarinProductRootDirPath) || !Directory.Exists (xamarinProductRootDirPath)) {
				Log.Info ("{0} build files not found.", ExtensionName);
				return false;
			}

			foreach (string f in ExtensionFiles) {
				var path = Path.Combine (xamarinProductRootDirPath, f);
				if (!File.Exists (path)) {
					Log.Debug ("{0} extension files not found ('{1}' is missing", ExtensionName, path);
					return false;
				}
			}

			string MSBuildDir = Path.Combine (
				Path.DirectorySeparatorChar + Path.Combine ("Library", "Frameworks", "Mono.framework", "External", "xbuild", Constants.MSBuildVendorRoot),
				MSBuildProductRootDirName
			);

			// Every listed build file is checked before returning, so the log names each missing
			// file rather than only the first.
			bool msBuildFilesMissing = false;
			string file;
			foreach (string f in MSBuildFiles) {
				file = Path.Combine (MSBuildDir, f);
				if (!File.Exists (file)) {
					Log.Debug ("{0} build tools not found ('{1}' is missing)", ExtensionName, file);
					msBuildFilesMissing = true;
				}
			}

			if (msBuildFilesMissing)
				return false;

			SdkMissing = false;
			string extVersion;
			Version newVersion;
			Version version;

			if (!Version.TryParse (Info.Version, out newVersion)) {
				Log.Error ("Failed to parse new {0} SDK version from '{1}'", ExtensionName, Info.Version);
				return false;
			}

			// The base implementation returns false, so an install is always requested unless a
			// subclass overrides it.
			if (!GetExtensionVersion (out extVersion, out version)) {
				IsInstalled = false;
				NeedsInstall = true;
				return false;
			}

			if (String.IsNullOrEmpty (extVersion)) {
				IsInstalled = false;
				NeedsInstall = true;
			} else {
				// A subclass may return a parsed Version directly; the string is parsed here only
				// when version is left null.
				if (version == null && !Version.TryParse(extVersion, out version)) {
					Log.Error ("Failed to parse previous {0} SDK version from '{1}'", ExtensionName, extVersion);
					return false;
				}
				
				InstalledVersion = version;
				IsInstalled = true;
				// For example, offered 4.2.0 against installed 4.1.3 gives true, while equal
				// versions give false.
				NeedsInstall = (newVersion > version) || SdkMissing;
			}

			return NeedsInstall;
		}

		protected virtual bool GetExtensionVersion (out string extensionVersion, out Version version)
		{
			extensionVersion = null;
			version = null;
			return false;
		}
	}
}
