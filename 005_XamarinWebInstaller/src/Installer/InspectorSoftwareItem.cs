/*
 * Checks whether the interactive workbook app bundle under /Applications is present and older than
 * the offered version. NeedsUpdate starts from "install needed" and clears that only when Detect
 * reads and parses CFBundleShortVersionString from the bundle's Info.plist and the offered version
 * is not newer. The paths are built once in the static constructor.
 */
using System;
using Xamarin.Installer.Common;
using Xamarin.MacDev;
using Environment = System.Environment;
using System.IO;

namespace Xamarin.Web.Installer.Installer {
	public class InspectorSoftwareItem : BaseSoftwareItem {
		const string ProductName = "Xamarin Workbooks & Inspector";
		static readonly string AppPath;
		static readonly string PlistPath;

		public InspectorSoftwareItem ()
		{
		}

		public override string ShortServerName {
			get { return "Xamarin"; }
		}

		protected override string IconBaseName {
			get {
				return "icon-row-tools";
			}
		}

		/// <summary>
		/// An empty or unparsable offered version leaves NeedsInstall true, so such an entry is
		/// reported as needing install. Example: installed 1.3.0 with offered 1.3.0 gives false,
		/// and offered 1.4.0 gives true.
		/// </summary>
		public override bool NeedsUpdate ()
		{
			Log.Info ($"Checking whether {ProductName} needs to be installed/update");

			IsInstalled = false;
			NeedsInstall = true;
			InstalledVersion = null;

			string available = Info.Version;
			if (string.IsNullOrEmpty (available)) {
				Log.Info ($"Version of {ProductName} is not a string");
			} else {
				// Get software version.
				Version installedVersion;
				if (Detect (out installedVersion)) {
					// Going here means we can read the version info from local machine
					IsInstalled = true;
					InstalledVersion = installedVersion;

					Version availableVersion;
					if (!Version.TryParse (available, out availableVersion)) {
						Log.Error ($"Failed to parse new {ProductName} version from '{available}'");
					} else {
						NeedsInstall = availableVersion > installedVersion;
					}
				}
			}

			if (NeedsInstall) {
				Log.Info ($"{ProductName} {Info.Version} needs to be installed.");
			}

			return NeedsInstall;
		}

		/// <summary>
		/// A missing directory or plist, an unreadable plist, an absent or empty key, or an
		/// unparsable string each returns false with the version left null.
		/// </summary>
		bool Detect (out Version detectedVersion)
		{
			detectedVersion = null;
			if (!Directory.Exists(AppPath)) {
				Log.Info ($"{ProductName} app directory not found at '{AppPath}'");
				return false;
			}

			if (!File.Exists (PlistPath)) {
				Log.Info ($"{ProductName} app info not found at '{PlistPath}'. Cannot read version information");
				return false;
			}

			PDictionary plist = null;
			if (!Utilities.LoadPlist (PlistPath, out plist) || plist == null) {
				Log.Info ($"Unable to read {ProductName} information file '{PlistPath}'");
				return false;
			}

			PString bundleVersion;
			if (!plist.TryGetValue<PString> ("CFBundleShortVersionString", out bundleVersion) || bundleVersion == null || string.IsNullOrEmpty (bundleVersion.Value)) {
				Log.Info ($"{ProductName}: no bundle version found.");
				return false;
			}

			Version parsedVersion;
			if (!Version.TryParse (bundleVersion.Value, out parsedVersion)) {
				Log.Info ($"Unable to parse {ProductName} version info from string '{bundleVersion.Value}'");
				return false;
			}

			// Going here means we have a valid version string...
			detectedVersion = parsedVersion.CloneValidVersion ();

			return true;
		}

		static InspectorSoftwareItem ()
		{
			// Rooting the path at the separator makes it absolute, /Applications/<app>.app, with
			// Info.plist inside its Contents folder.
			AppPath = Path.Combine ($"{Path.DirectorySeparatorChar}", "Applications", "Xamarin Workbooks.app");
			PlistPath = Path.Combine (AppPath, "Contents", "Info.plist");
		}
	}
}
