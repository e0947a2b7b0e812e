/*
 * Decides whether the Android emulator app must be installed. It reads CFBundleShortVersionString
 * from the app bundle's Info.plist under /Applications and compares it with Info.Version.
 * NeedsUpdate resets the state to not installed and needing install. It clears NeedsInstall only
 * when detection succeeds, the bundle directory exists and the offered version is not newer than
 * the installed one.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using Xamarin.Installer.Common;
using Xamarin.MacDev;
using Microsoft.Win32;

namespace Xamarin.Web.Installer.Installer
{
	public class XAPSoftwareItem : BaseSoftwareItem
	{
		public XAPSoftwareItem ()
		{
		}

		protected override string IconBaseName {
			get {
				return "xap";
			}
		}

		public override string ShortServerName {
			get {
				return "Xamarin";
			}
		}
		
		public override bool NeedsUpdate ()
		{
			Log.Info ("Checking whether Xamarin Android Player needs to be installed");
			// Reset on each call so that results from an earlier check never carry over; every
			// failure path below leaves an install requested.
			IsInstalled = false;
			NeedsInstall = true;
			InstalledVersion = null;

			string offeredVersion = Info.Version;
			// With no offered version, detection is skipped, so the item reports not installed and
			// needing install.
			if (String.IsNullOrEmpty (offeredVersion)) {
				Log.Info ("Version of Xamarin Android Player is not a string");
			} else {
				Version xapVer;
				string xapHome;
				if (Detect (out xapVer, out xapHome)) {
					if (!IsXAPPresentInDirectory (xapHome)) {
						Log.Error ("Xamarin Android Player home directory detected but XAP {0} not found on disk.", xapVer.ToString ());
					} else { 
						IsInstalled = true;
						InstalledVersion = xapVer;

						Version newVersion;
						// If the offered version cannot be parsed, the item is marked installed
						// but still needs install.
						if (!Version.TryParse (offeredVersion, out newVersion)) {
							Log.Error ("Failed to parse new Xamarin Android Player version from '{0}'", offeredVersion);
						} else {
							// Example: offered 2.1.0 over installed 2.0.5 needs an install, while
							// offered 2.0.5 over installed 2.0.5 does not.
							NeedsInstall = newVersion > xapVer;
						}
					}
				}
			}

			if (NeedsInstall) {
				Log.Info ("Xamarin Android Player {0} needs to be installed.", Info.Version);
			}

			return NeedsInstall;
		}

		/// <summary>
		/// Only checks that the directory exists; no file inside it is examined.
		/// </summary>
		static bool IsXAPPresentInDirectory(string dir)
		{
			if (String.IsNullOrEmpty (dir))
				return false;

			if (!Directory.Exists (dir))
				return false;

			return true;
		}

		bool Detect (out Version detectedVersion, out string xapHome)
		{
			detectedVersion = null;

			// The bundle path is fixed, so an app installed anywhere else is not detected.
			xapHome = "/Applications/Xamarin Android Player.app";

			string plistPath = Path.Combine (xapHome, "Contents", "Info.plist");
			if (!File.Exists (plistPath)) {
				Log.Info ("Xamarin Android Player's metadata file not found at {0}", plistPath);
				return false;
			}

			PDictionary plist;
			if (!Utilities.LoadPlist (plistPath, out plist) || plist == null) {
				Log.Info ("Unable to read Xamarin Android Player version information from {0}: failed to load the dictionary", plistPath);
				return false;
			}

			PString ver;
			if (!plist.TryGetValue ("CFBundleShortVersionString", out ver) || ver == null) {
				Log.Info ("Unable to determine Xamarin Android Player version from {0}, no version key", plistPath);
				return false;
			}

			string verString = ver.Value.SafeTrim();
			if (String.IsNullOrEmpty (verString)) {
				Log.Info ("Unable to determine Xamarin Android Player version from {0}, version key has empty value", plistPath);
				return false;
			}
			// Every false return leaves detectedVersion null, because Version.TryParse also sets it to null
			// when parsing fails.
			if (!Version.TryParse (verString, out detectedVersion)) {
				Log.Info ("Unable to determine Xamarin Android Player version from {0}, version string \"{1}\" cannot be parsed as a valid version",
					  plistPath, verString);
				return false;
			}

			return true;
		}
	}
}
