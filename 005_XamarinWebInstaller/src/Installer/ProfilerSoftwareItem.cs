/*
 * Checks whether the profiler app bundle under /Applications is present and older than the offered
 * version. Its version key holds a version and a numeric revision joined by a dash. Detect splits
 * the two and passes the revision as the fourth CloneValidVersion argument. NeedsUpdate starts
 * from "install needed" and clears that only when the offered version parses and is not newer than
 * the detected one.
 */
using System;
using Xamarin.Installer.Common;
using Xamarin.MacDev;
using Environment = System.Environment;
using System.IO;

namespace Xamarin.Web.Installer.Installer {
	public class ProfilerSoftwareItem : BaseSoftwareItem {
		const string ProductName = "Xamarin Profiler";
		static readonly string AppPath;
		static readonly string PlistPath;

		public ProfilerSoftwareItem ()
		{
		}

		public override string ShortServerName {
			get { return "Xamarin"; }
		}

		protected override string IconBaseName {
			get {
				return "profiler";
			}
		}

		/// <summary>
		/// NeedsInstall stays true when the offered version is empty or unparsable, or when Detect
		/// fails. Example: installed 1.6.3 with offered 1.6.3 gives false.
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

			// Comes in the form "<version>-<revision>"
			var indexOfRevisionStr = bundleVersion.Value.IndexOf ('-');

			// Splits at the first dash: "1.6.3-12" gives revision 12 and version 1.6.3. "1.6.3"
			// has no dash and fails, and "1.6-beta-3" fails because "beta-3" is not an integer.
			if (indexOfRevisionStr < 0) {
				Log.Info ($"Unexpected {ProductName} version format: '{bundleVersion.Value}'");
				return false;
			}

			int revision;
			if (!int.TryParse (bundleVersion.Value.Substring (indexOfRevisionStr + 1), out revision)) {
				Log.Info ($"Unable to parse {ProductName} revision number from version string '{bundleVersion.Value}'");
				return false;
			}

			Version parsedVersion;
			// Only the text before the dash has to parse as a Version; any failure leaves
			// detectedVersion null.
			if (!Version.TryParse (bundleVersion.Value.Substring (0, indexOfRevisionStr), out parsedVersion)) {
				Log.Info ($"Unable to parse {ProductName} version info from string '{bundleVersion.Value}'");
				return false;
			}

			// Going here means we have a valid version string...
			detectedVersion = parsedVersion.CloneValidVersion (-1, -1, -1, revision);

			return true;
		}

		static ProfilerSoftwareItem ()
		{
			// Rooting the path at the separator makes it absolute, /Applications/<app>.app, with
			// Info.plist inside its Contents folder.
			AppPath = Path.Combine ($"{Path.DirectorySeparatorChar}", "Applications", "Xamarin Profiler.app");
			PlistPath = Path.Combine (AppPath, "Contents", "Info.plist");
		}
	}
 }
