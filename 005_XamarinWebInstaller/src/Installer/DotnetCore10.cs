/*
 * Checks whether the .NET Core runtime that a manifest entry with generic name DotNetCore10 offers
 * is installed. The runtime lives under /usr/local/share/dotnet, with one folder per installed
 * version in shared/Microsoft.NETCore.App; the item counts as installed when the dotnet host is
 * executable and one of those folders holds a version at least as new as Info.Version.
 */
using System;
using System.IO;

namespace Xamarin.Web.Installer.Installer
{
	public class DotnetCore10 : BaseSoftwareItem
	{
		const string InstallationBasePath = "/usr/local/share/dotnet";
		const string SharedRuntimeName = "Microsoft.NETCore.App";

		protected override string IconBaseName {
			get { return "icon-row-dotnet"; }
		}

		public override string ShortServerName {
			get { return "Microsoft"; }
		}

		public override bool NeedsUpdate ()
		{
			Log.Info ("Checking whether .NET Core needs update/installation");
			IsInstalled = false;
			NeedsInstall = true;
			InstalledVersion = null;

			Version updateVersion;
			if (!Version.TryParse ((string) Info.Version, out updateVersion)) {
				Log.Error ("Failed to parse .NET Core update version from '{0}'", Info.Version);
			} else if (!Utilities.IsFileExecutable (Path.Combine (InstallationBasePath, "dotnet"), ".NET Core host", false)) {
				Log.Info (".NET Core host not found.");
			} else {
				Version newest = FindNewestRuntime (Path.Combine (InstallationBasePath, "shared", SharedRuntimeName));
				if (newest != null) {
					IsInstalled = true;
					InstalledVersion = newest;
					NeedsInstall = newest.CloneFillWithZeros () < updateVersion.CloneFillWithZeros ();
				}
			}

			if (NeedsInstall)
				Log.Info (".NET Core {0} needs to be installed.", Info.Version);

			return NeedsInstall;
		}

		/// <summary>
		/// The highest version among the folder names that parse as versions; a suffix such as
		/// "-preview2" is ignored. Null when the folder is missing or holds none.
		/// </summary>
		static Version FindNewestRuntime (string runtimesPath)
		{
			if (!Directory.Exists (runtimesPath)) {
				Log.Info (".NET Core runtime folder '{0}' not found.", runtimesPath);
				return null;
			}

			Version newest = null;
			foreach (string dir in Directory.EnumerateDirectories (runtimesPath)) {
				string name = Path.GetFileName (dir);
				int dash = name.IndexOf ('-');
				if (dash >= 0)
					name = name.Substring (0, dash);

				Version v;
				if (Version.TryParse (name, out v) && (newest == null || v > newest))
					newest = v;
			}

			return newest;
		}
	}
}
