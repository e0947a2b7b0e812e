/*
 * Checks whether the desktop SDK framework under /Library/Frameworks is installed and current.
 * NeedsUpdate first resets the item to not installed. It then asks Utilities for two versions for
 * the framework path, passing the server version. The item is marked installed only when the bmac
 * and mmp tools are executable and the second returned version is not lower than the first.
 */
using System;
using System.IO;

using Xamarin.Installer.Common;

namespace Xamarin.Web.Installer.Installer
{
	public class XamarinMacSoftwareItem : BaseSoftwareItem
	{
		const string InstallationBasePath = "/Library/Frameworks/Xamarin.Mac.framework/Versions/Current";

		protected override string IconBaseName {
			get {
				return "icon-row-macos";
			}
		}

		public override string ShortServerName {
			get {
				return "Xamarin";
			}
		}

		public XamarinMacSoftwareItem ()
			: base ()
		{
		}

		public override bool NeedsUpdate ()
		{
			Log.Info ("Checking whether Xamarin.Mac needs update/installation");
			// Resetting first means a failed or partial check leaves the item needing install,
			// with no installed version.
			IsInstalled = false;
			NeedsInstall = true;
			InstalledVersion = null;
			Version updateVersion;
			Version installedVersion;
			if (Utilities.GetMacPackageVersions ("Xamarin.Mac", Info.Version, InstallationBasePath, out updateVersion, out installedVersion)) {
				if (VerifyXamarinMacIsReallyThere (InstallationBasePath) && installedVersion >= updateVersion) {
					IsInstalled = true;
					NeedsInstall = false;
					InstalledVersion = installedVersion;
				}
			}

			if (NeedsInstall)
				Log.Info ("Xamarin.Mac {0} needs to be installed.", Info.Version);
			
			return NeedsInstall;
		}

		/// <summary>
		/// Both tools under bin must be executable; the first one that fails makes this return
		/// false.
		/// </summary>
		bool VerifyXamarinMacIsReallyThere (string basePath)
		{
			string path = Path.Combine (basePath, "bin", "bmac");
			if (!Utilities.IsFileExecutable (path, "bmac", false))
				return false;
			
			path = Path.Combine (basePath, "bin", "mmp");
			if (!Utilities.IsFileExecutable (path, "Xamarin.Mac Linker", false))
				return false;

			return true;
		}
	}
}
