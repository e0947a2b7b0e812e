/*
 * Decides whether the welcome content must be installed by comparing the version recorded in its
 * updateinfo file with the version the server offers. A missing directory, index.html or
 * updateinfo file, or an empty, short or unparsable version text, all count as needing install.
 */
using System;
using System.IO;

namespace Xamarin.Web.Installer.Installer
{
	public class FirstRunContentSoftwareItem : BaseSoftwareItem
	{
		protected override string IconBaseName {
			get {
				return "frc";
			}
		}

		public override string ShortServerName {
			get {
				return "Xamarin";
			}
		}
		public override bool NeedsUpdate ()
		{
			// Set before any check so that every early return below leaves NeedsInstall true; only
			// a successful comparison at the end can clear it.
			NeedsInstall = true;
			string loc = Utilities.FirstRunContentLocation;
			if (String.IsNullOrEmpty (loc) || !Directory.Exists (loc))
				return true;

			string path = Path.Combine (loc, "index.html");
			if (!File.Exists (path))
				return true;

			path = Path.Combine (loc, "updateinfo");
			if (!File.Exists (path))
				return true;

			string updateInfo = File.ReadAllText (path);
			if (String.IsNullOrEmpty (updateInfo))
				return true;

			// Example: updateinfo containing "content 9" splits into two parts, and the second
			// part, "9", becomes "9.0" below.
			string[] components = updateInfo.Split (new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			// A simple sanity check really - any numbers there, for example?
			if (components.Length < 2 || String.IsNullOrEmpty (components [1]))
				return true;

			string version = GetVersionWithFixup (components [1].Trim ());
			if (version == null)
				return true;
			
			Version installedVersion;
			if (!Version.TryParse (version, out installedVersion)) {
				Log.Info ("Failed to parse installed Training Material version, will reinstall");
				return true;
			}

			version = GetVersionWithFixup (Info.Version as string);
			if (version == null)
				return true;
			
			Version serverVersion;
			if (!Version.TryParse (version, out serverVersion)) {
				Log.Info ("Failed to parse available Training Material version, will reinstall");
				return true;
			}

			// Equal versions, or an installed version newer than the server's, need no install.
			NeedsInstall = serverVersion > installedVersion;
			return NeedsInstall;
		}

		/// <summary>
		/// Returns null for null or empty input and appends ".0" to a version with no dot, e.g. "9"
		/// becomes "9.0", because Version.TryParse rejects a lone number.
		/// </summary>
		string GetVersionWithFixup (string ver)
		{
			if (String.IsNullOrEmpty (ver))
				return null;

			// Handle 9.x ...
			if (ver.IndexOf ('.') < 0)
				return ver + ".0";
			
			return ver;
		}
	}
}
