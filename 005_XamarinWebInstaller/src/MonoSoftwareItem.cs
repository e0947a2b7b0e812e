/*
 * Decides whether the Mono runtime must be installed by comparing the version given in
 * Info.Version with the version folder that the framework's Current symlink points to. NeedsUpdate
 * resets the IsInstalled, NeedsInstall and InstalledVersion state, then calls
 * IsCurrentMonoNewEnough, which reads the symlink target and parses its last path segment as a
 * version. HasCorrectMonoVersion instead scans the version folders for one holding an executable
 * bin/mono.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Mono.Unix;
using Mono.Unix.Native;
using Xamarin.Web.Installer.Installer;

namespace Xamarin.Web.Installer
{
	public class MonoSoftwareItem : BaseSoftwareItem
	{
		const string FrameworkBasePath = "/Library/Frameworks/Mono.framework/Versions";

            public MonoSoftwareItem () : base ()
            {
            }

		protected override string IconBaseName {
			get { return "mono"; }
		}

		public override string ShortServerName {
			get {
				return "Mono";
			}
		}

		public override bool NeedsUpdate ()
		{
			Log.Info ("Checking whether Mono needs update/installation");
			// Start from "not installed" so that every failed check below leaves the item flagged
			// for install.
			IsInstalled = false;
			NeedsInstall = true;
			InstalledVersion = null;

			Version monoVersion;
			// An unparsable Info.Version skips the disk check entirely, so Mono is reported as
			// needing install.
			if (Version.TryParse (Info.Version, out monoVersion)) {
				Version currentVersion;
				if (IsCurrentMonoNewEnough (FrameworkBasePath, monoVersion, out currentVersion)) {
					IsInstalled = true;
					NeedsInstall = false;
					InstalledVersion = currentVersion;
				}
			} else {
				Log.Error ("Failed to parse Mono update version from '{0}'", Info.Version);
			}

			if (NeedsInstall)
				Log.Info ("Mono {0} needs to be installed.", Info.Version);

			return NeedsInstall;
		}

		/// <summary>
		/// Returns false on any failure and when the linked version is older; currentVersion is
		/// still set in the older case, but NeedsUpdate copies it only on success.
		/// </summary>
		bool IsCurrentMonoNewEnough (string frameworkBasePath, Version monoVersion, out Version currentVersion)
		{
			Log.Debug ("In IsCurrentMonoNewEnough");
			currentVersion = null;

			string current = Path.Combine (frameworkBasePath, "Current");

			Log.Debug (string.Format ("current == {0}", current));

			Stat stat;
			bool found;
			// A missing Current path returns false without logging; a path that exists but cannot
			// be stat'ed is logged.
			if (!Utilities.GetFileStat (current, out stat, out found)) {
				if (found)
					Log.Info (string.Format ("Unable to determine file type for '{0}'", current));
				return false;
			}

			if (!stat.IsSymlink ()) {
				Log.Info (string.Format ("'{0}' is not a symbolic link to versioned Mono directory. Unable to determine Mono version.", current));
				return false;
			}

			// readlink fills the builder with the link target; 2048 is the capacity reserved for
			// that target.
			StringBuilder sb = new StringBuilder (2048);
			if (Syscall.readlink (current, sb) == -1) {
				Log.Info (string.Format ("Unable to read symbolic link '{0}'. {1}", current, Stdlib.strerror (Stdlib.GetLastError ())));
				return false;
			}
			Log.Debug (string.Format ("current symlink: {0}", sb.ToString ()));

			// Should be like /Library/Frameworks/Mono.framework/Versions/4.0.1.19
			string linkedFolderName = Path.GetFileName (sb.ToString ());
			Log.Debug (string.Format ("file name: {0}", linkedFolderName));

			Version linkedVersion;
			if (!Version.TryParse (linkedFolderName, out linkedVersion)) {
				Log.Info (string.Format ("Error parsing Mono version from '{0}'", linkedFolderName));
				return false;
			}

			Log.Debug (string.Format ("parsed version: {0}", linkedVersion.ToString ()));

			currentVersion = linkedVersion;

			return (currentVersion >= monoVersion);
		}

		/// <summary>
		/// Tries the exact version folder first, then falls back to the lowest numbered folder that
		/// is at least the required version.
		/// </summary>
		bool HasCorrectMonoVersion (string frameworkBasePath, Version monoVersion, out Version installedVersion)
		{
			installedVersion = null;

			if (!Directory.Exists (frameworkBasePath)) {
				Log.Info ("Mono framework directory not found.");

				return false;
			}

			// Check the official version
			string versionString = monoVersion.ToString ();
			string officialVersionPath = Path.Combine (frameworkBasePath, versionString);
			if (Directory.Exists (officialVersionPath)) {
				if (IsMonoReallyAtPath (officialVersionPath)) {
					installedVersion = Version.Parse (versionString);

					Log.Info ("Mono version {0} was found in {1}", versionString, frameworkBasePath);

					return true;
				} else {
					Log.Info ("Mono version {0} not found in {1}", versionString, frameworkBasePath);
				}
			}

			// Versions are listed in the order in which things should be attempted
			List<Version> versions = new List<Version> ();
			Version v;
			foreach (string d in Directory.EnumerateDirectories (frameworkBasePath)) {
				if (!IsMonoReallyAtPath (d))
					continue;

				if (!Version.TryParse (Path.GetFileName (d), out v))
					continue;
				
				versions.Add (v);
			}

			if (versions.Count == 0)
				return false;

			// Sorting ascending makes the loop pick the smallest qualifying version: with folders
			// 3.12.0, 4.0.1 and 4.2.0 and a required 4.0.0, it returns 4.0.1.
			versions.Sort ();
			for (int i = 0; i < versions.Count; i++) {
				v = versions [i];
				if (v < monoVersion)
					continue;

				Log.Info ("Mono version {0} found at {1}", v, frameworkBasePath);

				installedVersion = v;
				return true;
			}

			return false;
		}

		string GetMonoBinaryPath (string basePath)
		{
			return Path.Combine (basePath, "bin", "mono");
		}

		/// <summary>
		/// A folder counts as a Mono install only if bin/mono inside it is executable; the folder
		/// name alone is not trusted.
		/// </summary>
		bool IsMonoReallyAtPath (string path)
		{
			if (!Utilities.IsFileExecutable (GetMonoBinaryPath (path), "Mono", false /* version can be the empty string */))
				return false;

			Log.Info ("Mono runtime found in {0}", path);

			return true;
		}
	}
}
