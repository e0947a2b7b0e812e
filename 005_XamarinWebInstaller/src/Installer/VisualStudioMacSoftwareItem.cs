/*
 * Decides whether the Mac IDE must be installed or updated and, after installing it, records where
 * it lives. NeedsUpdate and Install both rely on VerifyInstallation, which reads the app bundle's
 * Info.plist for its short version and optional ReleaseId and checks that the launcher is
 * executable. NeedsUpdate compares these with the version and release id in Info and writes the
 * product name and path into the shared InstallationState. The concrete item supplies the fixed
 * bundle location and, after a successful install, creates the user's add-in folder.
 */
using System;
using System.IO;
using System.Linq;
using Xamarin.Installer;

namespace Xamarin.Web.Installer.Installer
{
	public abstract class XamarinIDEBase : BaseSoftwareItem
	{
		protected abstract string ProductName { get; }
		protected abstract string BasePath { get; }
		protected abstract string ExecutableName { get; }

		protected XamarinIDEBase ()
		{
		}

		/// <summary>
		/// Starts from a not-installed, must-install state. NeedsInstall is cleared only when every
		/// check passes and the offered version is not newer, so any failed check leaves the item
		/// marked for installation.
		/// </summary>
		public override bool NeedsUpdate ()
		{
			Log.Info (string.Format ("Checking whether {0} needs installation/updating", ProductName));
			IsInstalled = false;
			NeedsInstall = true;
			InstalledVersion = null;

			string ideVersion, ideReleaseId, installDir, idePath;
			if (!VerifyInstallation (out ideVersion, out ideReleaseId, out installDir, out idePath))
			{
				Log.Info (string.Format ("{0} not detected.", ProductName));
			}
			else if (installDir == null)
			{
				Log.Info (string.Format ("{0} installation folder not found.", ProductName));
			}
			else if (idePath == null)
			{
				Log.Info (string.Format ("{0} binary not found.", ProductName));
			}
			else
			{
				Version installedVersion;
				// Version.TryParse needs two to four numeric parts, so a bundle string such as "8"
				// fails here and the IDE is treated as not installed.
				if (!Version.TryParse (ideVersion, out installedVersion))
				{
					Log.Error (string.Format ("Failed to parse previous {0} version from '{1}'", ProductName, ideVersion));
				}
				else
				{
					InstalledVersion = installedVersion;
					IsInstalled = true;
					Version version;
					if (!Version.TryParse (Info.Version, out version))
					{
						Log.Error (string.Format ("Failed to parse new {0} version from '{1}'", ProductName, Info.Version));
					}
					else
					{
						// Example: offering 8.1.0 over an installed 8.0.3 gives true, while
						// offering 8.0.3 over 8.1.0 gives false, so an older offer never triggers
						// a downgrade.
						NeedsInstall = version > installedVersion;

						// With equal versions the release ids break the tie: offered 800 against
						// installed 799 forces a reinstall. Missing or non-numeric ids keep the
						// result of the version comparison.
						if (version == installedVersion && !string.IsNullOrEmpty(ideReleaseId))
						{
							string releaseId = Info.ReleaseId as string;
							if (!string.IsNullOrEmpty(releaseId))
							{
								long offeredId, installedId;
								if (long.TryParse(releaseId, out offeredId) &&
									long.TryParse(ideReleaseId, out installedId) &&
									offeredId > installedId)
								{
									NeedsInstall = true;
								}
							}
						}
						InstallationState.Instance.MonoDevelopName = ProductName;
						// A null path tells the shared state not to use the current binary yet;
						// Install fills it in once the new copy verifies.
						if (NeedsInstall)
						{
							InstallationState.Instance.MonoDevelopPath = null;
						}
						else
						{
							InstallationState.Instance.MonoDevelopPath = idePath;
						}
					}
				}
			}

			if (NeedsInstall)
			{
				Log.Info (string.Format ("{0} {1} needs to be installed.", ProductName, Info.Version));
			}
			return NeedsInstall;
		}

		/// <summary>
		/// A successful base install only counts once the bundle passes the same checks that
		/// NeedsUpdate uses.
		/// </summary>
		public override bool Install (uint tryNumber)
		{
			var result = base.Install (tryNumber);
			if (!result)
				return false;

			string ideVersion, ideReleaseId, installDir, idePath;
			if (!VerifyInstallation (out ideVersion, out ideReleaseId, out installDir, out idePath))
			{
				Log.Error (string.Format ("{0} not found after successful installation.", ProductName));
				return false;
			}

			InstallationState.Instance.MonoDevelopPath = idePath;

			return true;
		}

		/// <summary>
		/// Returns true only when the directory, Info.plist, a non-empty short version and an
		/// executable launcher all exist. ReleaseId is optional and stays null when absent. All
		/// outputs stay null on failure, and installDir and xidePath both receive the bundle path
		/// rather than the launcher path.
		/// </summary>
		protected virtual bool VerifyInstallation (out string xideVersion, out string xideReleaseId, out string installDir, out string xidePath)
		{
			xideVersion = null;
			xideReleaseId = null;
			installDir = null;
			xidePath = null;

			if (!Directory.Exists (BasePath))
			{
				Log.Info (string.Format ("{0} installation check: app directory does not exist.", ProductName));
				return false;
			}

			var plistPath = Path.Combine (BasePath, "Contents", "Info.plist");
			if (!File.Exists (plistPath))
			{
				Log.Info (string.Format ("{0} installation check: Info.plist does not exist", ProductName));
				return false;
			}

			Xamarin.MacDev.PDictionary plist = null;
			if (!Utilities.LoadPlist (plistPath, out plist) || plist == null)
			{
				Log.Info (string.Format ("{0} installation check: failed to read '{1}'", ProductName, plistPath));
				return false;
			}

			Xamarin.MacDev.PString bundleVersion;
			if (!plist.TryGetValue ("CFBundleShortVersionString", out bundleVersion) || bundleVersion == null)
			{
				Log.Info (string.Format ("{0} installation check: no bundle version found.", ProductName));
				return false;
			}

			Xamarin.MacDev.PString ideReleaseId;
			if (plist.TryGetValue ("ReleaseId", out ideReleaseId) &&
				ideReleaseId != null && !string.IsNullOrEmpty (ideReleaseId.Value))
			{
				xideReleaseId = ideReleaseId.Value;
			}

			// Trimmed so that surrounding whitespace cannot make the later Version.TryParse fail.
			var v = bundleVersion.Value?.Trim ();
			if (string.IsNullOrEmpty (v))
			{
				Log.Info (string.Format ("{0} installation check: bundle version string is empty.", ProductName));
				return false;
			}

			var ideLauncherPath = Path.Combine (BasePath, "Contents", "MacOS", ExecutableName);
			if (!Utilities.IsFileExecutable (ideLauncherPath, ExecutableName, false))
			{
				Log.Info (string.Format ("{0} installation check: {1} launcher is not executable.", ProductName, ExecutableName));
				return false;
			}

			xideVersion = v;
			installDir = BasePath;
			xidePath = BasePath;

			return true;
		}
	}

	public class VisualStudioMacSoftwareItem : XamarinIDEBase
	{
		protected override string ProductName => "Visual Studio";
		protected override string IconBaseName => "icon-row-vs";
		public override string ShortServerName => "Xamarin";

		protected override string BasePath => "/Applications/Visual Studio.app";
		protected override string ExecutableName => "VisualStudio";

		/// <summary>
		/// Relative path, joined to the home directory in Install.
		/// </summary>
		static readonly string VSMacAddinsPath = Path.Combine (new string[] { "Library", "Application Support", "VisualStudio", "7.0", "LocalInstall", "Addins" });

		public VisualStudioMacSoftwareItem ()
		{
		}

		/// <summary>
		/// Problems creating the add-in folder are logged but do not fail the step; only a failed
		/// base install returns false.
		/// </summary>
		public override bool Install (uint tryNumber)
		{
			var result = base.Install (tryNumber);

			var dir = Path.Combine (Utilities.HomeDirectory, VSMacAddinsPath);
			Log.Info ("Creating a directory for addins in {0}", dir);

			if (!result) {
				Log.Warning ("Failed to create addins directory at {0}", dir);
				return false;
			}
			try {

				// CreateDirectory does nothing when the folder already exists, so repeated runs
				// leave an existing folder as it is.
				Directory.CreateDirectory (dir);

				if (Directory.Exists (dir)) {
					Log.Info ("Addins directory created at {0}", dir);
				} else { 
					Log.Warning ("Failed to create addins directory at {0}", dir);
				}
			} catch (Exception e) {
				Log.Exception (string.Format ("Failed to create addins directory at {0}", dir), e);
			}
			return true;
		}

	}
}
