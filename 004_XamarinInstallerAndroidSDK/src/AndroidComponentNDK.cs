/*
 * Installs the Android NDK into its own configurable directory rather than the SDK root, and
 * decides whether an installed copy already satisfies the offered release. The constructor reads
 * that directory from installer component data, and Init fills Version, VersionTag and the derived
 * myRelease and versionNumber from the descriptor. Install calls DoInstall, which chooses an
 * unpack method by archive extension and then records the unpacked folder as the preferred NDK
 * path. Detect scans known NDK paths and the target directory, judging each folder through
 * IsSameOrNewer with RELEASE.TXT or source.properties. Without a target directory, Install,
 * DoInstall and Detect all return early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

using Kajabity.Tools.Java;
using Mono.Unix.Native;

using Xamarin.Installer.Common;
using Xamarin.AndroidTools;
using AndroidExtensions = Xamarin.AndroidTools.Extensions;
using IOPath = System.IO.Path;

namespace Xamarin.Installer.AndroidSDK
{
	class AndroidComponentNDK : AndroidComponentBase
	{
		/// <summary>
		/// Splits a pre-r11 release string such as "r10e" into the digits after "r" (ver, "10") and
		/// the trailing word characters (tag, "e"). The match is unanchored, so any text before the
		/// first "r" that is followed by digits is skipped.
		/// </summary>
		static readonly Regex releaseRegex = new Regex (@"r(?<ver>\d+)(?<tag>\w*)", RegexOptions.Compiled);

		/// <summary>
		/// Full release string built in Init, e.g. Version "10" and VersionTag "e" give "r10e". It
		/// is compared ordinally against the trimmed RELEASE.TXT text.
		/// </summary>
		string myRelease;
		/// <summary>
		/// Numeric form of Version used for pre-r11 ordering; it stays 0 when Version is not a
		/// whole number.
		/// </summary>
		long versionNumber;

		public string Version { get; private set; }
		public string VersionTag { get; private set; }
		public string TargetDir { get; private set; }
		public override string Name {
			get { return String.Format (NDK_NAME_FORMAT, Version, VersionTag); }
		}

		/// <summary>
		/// True only when the constructor found non-empty component data. The install, unpack,
		/// detect and path-building members check it before doing anything.
		/// </summary>
		bool HaveTargetDir {
			get { return !String.IsNullOrEmpty (TargetDir); }
		}

		public override string OS {
			get {
				return AndroidUtilities.GetPlatformOS ();
			}
		}

		/// <summary>
		/// With no component data for this type, or data that trims to empty, TargetDir stays null
		/// and the component installs and detects nothing.
		/// </summary>
		internal AndroidComponentNDK (AndroidSDKInstaller installer)
			: base (installer)
		{
			// NDK is special in that it's the only component which doesn't always install into the SDK, but can have
			// its own location.
			string data;
			if (!installer.GetComponentData (GetType (), out data))
				return;

			data = data.SafeTrim ();
			if (String.IsNullOrEmpty (data))
				return;

			TargetDir = AndroidUtilities.ParseDirectoryWithSpecialFolderPlaceholders (data);
		}

		/// <summary>
		/// Must run before Install or Detect, since it sets every version field they compare
		/// against. A descriptor of any other type throws.
		/// </summary>
		internal override void Init (AndroidComponentDescriptorBase descriptor, Uri repositoryUrl)
		{
			base.Init (descriptor, repositoryUrl);

			var ndkDesc = descriptor as AndroidNDKDescriptor;
			if (ndkDesc == null)
				throw new InvalidOperationException ("Unexpected descriptor type");

			Version = ndkDesc.Release;
			VersionTag = ndkDesc.ReleaseTag;
			myRelease = $"r{Version}{VersionTag}";
			Description = $"Android NDK r{Version}{VersionTag}";

			// A non-numeric Version leaves versionNumber at 0. In the pre-r11 check, any numeric
			// release read from RELEASE.TXT then passes the lower-number test.
			if (!Int64.TryParse (Version, out versionNumber))
				versionNumber = 0;
		}

		/// <summary>
		/// Wraps DoInstall so that both a false result and a thrown exception end in one
		/// InvalidOperationException carrying the resource message. The thrown exception, if any,
		/// becomes the inner exception. UpdateSourceProperties runs only after success.
		/// </summary>
		internal override void Install (string archivePath, string androidSdkRoot)
		{
			if (!HaveTargetDir)
				return;

			Logger.Info ("Installing Android NDK r{0}{1}", Version, VersionTag);
			bool fail = false;
			Exception installException = null;

			try {
				if (!DoInstall (archivePath, TargetDir)) {
					Logger.Error ("Android NDK r{0}{1} failed to install.", Version, VersionTag);
					fail = true;
				} else
					UpdateSourceProperties (androidSdkRoot);
			} catch (Exception ex) {
				Logger.Exception ("Failed to install Android NDK r{0}{1}. Exception was thrown.", ex, Version, VersionTag);
				fail = true;
				installException = ex;
			}

			if (fail)
				throw new InvalidOperationException (Properties.Resources.ComponentInstallationFailed, installException);
		}

		void EnsureNDKTargetDirExists ()
		{
			if (HaveTargetDir && !Directory.Exists (TargetDir))
				Directory.CreateDirectory (TargetDir);
		}

		/// <summary>
		/// Applied to a self-extracting .exe or .bin archive before it is run. It is skipped on
		/// Windows and when the file is missing; otherwise a fixed mode is applied through
		/// SetFileAttributes.
		/// </summary>
		static void MakeFileExecutable (string binaryPath)
		{
			if (AndroidSDKContext.Instance.Platform == AndroidSDKPlatform.Windows || !File.Exists (binaryPath))
				return;

			SetFileAttributes (binaryPath, 0x1ed);
		}

		/// <summary>
		/// Applies a Unix mode with chmod. Windows, a missing file and the value -1 are ignored. A
		/// value of 0 is replaced by a fixed default mode, and any other value gets bit 0x100
		/// forced on, e.g. 0x24 becomes 0x124. A failed chmod throws with the system error text.
		/// </summary>
		static void SetFileAttributes (string filePath, int attributes)
		{
			if (AndroidSDKContext.Instance.Platform == AndroidSDKPlatform.Windows || !File.Exists (filePath) || attributes == -1)
				return;

			var accessFlags = (FilePermissions) attributes;
			if (attributes == 0)
				accessFlags = (FilePermissions) 0x1a4;
			else if ((accessFlags & FilePermissions.S_IRUSR) == 0)
				accessFlags |= FilePermissions.S_IRUSR;
			if (Syscall.chmod (filePath, accessFlags) == -1)
				throw new InvalidOperationException (String.Format ("Failed to set file attributes for '{0}'. {1}", filePath, Stdlib.strerror (Stdlib.GetLastError ())));
		}

		/// <summary>
		/// Gives the folder the archive is expected to unpack into, e.g. TargetDir "/opt/ndk" with
		/// r10e gives "/opt/ndk/android-ndk-r10e". It is used only after a successful tar or
		/// self-extractor run, and it throws if called without a target directory.
		/// </summary>
		string BuildDestinationDirectory ()
		{
			if (!HaveTargetDir)
				throw new InvalidOperationException ("Internal error");

			return IOPath.Combine (TargetDir, String.Format (NDK_NAME_FORMAT, Version, VersionTag));
		}

		/// <summary>
		/// Always logs the command and its exit code; the captured output is logged only when there
		/// is some.
		/// </summary>
		void LogCommandOutput (string commandName, int exitCode, string output)
		{
			Logger.Error ("Failed to unpack NDK archive ({0} exit code: {1}).", commandName, exitCode);
			if (String.IsNullOrEmpty (output))
				return;

			Logger.Error ("{0} command output follows.", commandName);
			Logger.Error (output);
		}

		/// <summary>
		/// Chooses the unpack method from the archive extension, case-insensitively. A .zip goes
		/// through the shared archive installer, which reports the unpacked folder itself; .tar.bz2
		/// runs tar with TargetDir; .exe and .bin are made executable and run with extraction
		/// arguments. Any other extension throws. Failures set the operation status to Failure. On
		/// success, an existing unpacked folder becomes the preferred NDK path.
		/// </summary>
		protected override bool DoInstall (string archivePath, string targetBasePath, params string[] targetPaths)
		{
			bool ret;
			string unpackedDir = null;
			if (!HaveTargetDir) {
				return true;
			}

			try {
				if (archivePath.EndsWith (".zip", StringComparison.OrdinalIgnoreCase)) {
					ret = AndroidUtilities.InstallArchive (out unpackedDir, Name, archivePath, false, true, targetBasePath, targetPaths);
				} else {
					if (archivePath.EndsWith (".tar.bz2", StringComparison.OrdinalIgnoreCase)) {
						EnsureNDKTargetDirExists ();
						int exitCode;
						// TargetDir is created first because it is handed to the tar run. The
						// archive's top folder is then assumed to sit at the path
						// BuildDestinationDirectory builds.
						string output = CommonUtilities.RunCommand (TargetDir, "/usr/bin/tar", out exitCode, "-xjf", archivePath);
						ret = exitCode == 0;

						if (!ret)
							LogCommandOutput ("tar", exitCode, output);
						else
							unpackedDir = BuildDestinationDirectory ();
					} else if (archivePath.EndsWith (".exe", StringComparison.OrdinalIgnoreCase) || archivePath.EndsWith (".bin", StringComparison.OrdinalIgnoreCase)) {
						EnsureNDKTargetDirExists ();
						MakeFileExecutable (archivePath);
						int exitCode;
						// The self-extractor receives "x", "-y" and "-o" joined directly to
						// TargetDir. For TargetDir "/opt/ndk" the last argument is "-o/opt/ndk",
						// with no space.
						string output = CommonUtilities.RunCommand (archivePath, out exitCode, "x", "-y", $"-o{TargetDir}");
						ret = exitCode == 0;

						if (!ret)
							LogCommandOutput (IOPath.GetFileName (archivePath), exitCode, output);
						else
							unpackedDir = BuildDestinationDirectory ();
					} else
						throw new InvalidOperationException ("Unknown NDK archive format.");
				}
			} catch (Exception) {
				// The exception is rethrown unchanged after the status is marked, so Install still
				// catches and wraps it.
				Logger.SetOperationStatus (OperationStatus.Failed);
				throw;
			}

			if (!ret) {
				Logger.SetOperationStatus (OperationStatus.Failed);
				return ret;
			}

			// The folder is published only if it was reported and really exists. On Windows it is
			// also stored as the machine-wide ANDROID_NDK_PATH variable.
			if (!String.IsNullOrEmpty (unpackedDir) && Directory.Exists (unpackedDir)) {
				if (AndroidSDKContext.Instance.Platform == AndroidSDKPlatform.Windows)
					Environment.SetEnvironmentVariable ("ANDROID_NDK_PATH", unpackedDir, EnvironmentVariableTarget.Machine);
				Xamarin.AndroidTools.AndroidSdk.SetPreferredAndroidNdkPath (unpackedDir);
			}

			return ret;
		}

		/// <summary>
		/// Looks for an installed NDK at least as new as this release. It checks, in order, every
		/// NDK path the tools library reports, then this release's own folder under TargetDir, then
		/// any android-ndk-* folder directly inside TargetDir. A match marks the component present
		/// and records that no update is needed; otherwise true is returned. It also refreshes
		/// ArchiveSize from the archive URL, using 0 when the size request fails.
		/// </summary>
		protected override bool Detect (string androidSdkRoot)
		{
		    if (!HaveTargetDir) {
		        return false;
		    }
		    // Check all known locations first
			string thisReleaseDirectory = Path.Combine (TargetDir, String.Format (NDK_NAME_FORMAT, Version, VersionTag));
			var knownLocations = new List<string>();
			if (Xamarin.AndroidTools.AndroidSdk.AllAndroidNdkPaths != null && Xamarin.AndroidTools.AndroidSdk.AllAndroidNdkPaths.Length > 0)
				knownLocations.AddRange (Xamarin.AndroidTools.AndroidSdk.AllAndroidNdkPaths);
			// Adding this release's folder only when it is absent means it is checked once, even
			// if the tools library already lists it.
			if (!knownLocations.Contains (thisReleaseDirectory))
				knownLocations.Add (thisReleaseDirectory);
			if (!String.IsNullOrEmpty (ArchiveUrl)) {
				ulong size = 0;
				try {
					size = CommonUtilities.Helpers.GetUrlContentLength (FullArchiveURL);
				} catch (Exception ex) {
					Logger.Warning ("Failed to determine size of the Android NDK component, 0 will be used instead. {0}", ex.Message);
				}
				ArchiveSize = size;
			}

			foreach (string ndkPath in knownLocations) {
				if (String.IsNullOrWhiteSpace (ndkPath)) {
					continue;
				}
				if (Directory.Exists (ndkPath)) {
					if (IsSameOrNewer (ndkPath)) {
						Present = true;
						Logger.Debug ("NDK found in '{0}', no update necessary", ndkPath);
						return SetNeedsUpdateForDetect (false);
					}
				}
			}

			if (!Directory.Exists (TargetDir))
				return true; // no NDK installed

			// Present is set once TargetDir exists, even if none of its folders turns out to be
			// new enough.
			Present = true;
			// Now check Xamarin specific installation locations
		    foreach (var path in Directory.EnumerateDirectories (TargetDir, "android-ndk-*", SearchOption.TopDirectoryOnly)) {
			    if (IsSameOrNewer (path)) {
			        return SetNeedsUpdateForDetect (false);
			    }
			}

		    return true;
		}

		/// <summary>
		/// RELEASE.TXT takes priority, so a folder holding both files is judged by the pre-r11
		/// rules. A folder with neither file counts as not new enough.
		/// </summary>
		bool IsSameOrNewer (string path)
		{
		    if (String.IsNullOrEmpty (path)) {
		        return false;
		    }

		    string releaseFile = Path.Combine (path, "RELEASE.TXT");
			if (File.Exists (releaseFile)) {
				// pre r11 check
				return CheckVersionBeforeRelease11 (releaseFile);
			}

			string sourcePropertiesFile = Path.Combine (path, "source.properties");
			if (!File.Exists (sourcePropertiesFile))
				return false;

			return CheckVersionAfterRelease11 (sourcePropertiesFile);
		}

		/// <summary>
		/// Compares Pkg.Revision with Version as parsed versions. An empty file, a missing or blank
		/// revision, or either value failing to parse gives false. If the parsed values are 12.1
		/// and 12.0, the folder passes; 11.2 against 12.0 fails.
		/// </summary>
		bool CheckVersionAfterRelease11 (string sourcePropertiesFile)
		{
			JavaProperties sourceProps = AndroidUtilities.ReadAndroidProperties (sourcePropertiesFile);
			if (sourceProps.Count == 0)
				return false;

			string sourceRev;
			if (!sourceProps.GetProperty ("Pkg.Revision", out sourceRev))
				return false;
			sourceRev = sourceRev?.Trim ();
			if (String.IsNullOrEmpty (sourceRev))
				return false;

			Version sourceVersion = AndroidExtensions.TryParseAsAndroidVersion (sourceRev, false);
			Version ourVersion = AndroidExtensions.TryParseAsAndroidVersion (Version, false);

			if (sourceVersion == null || ourVersion == null)
				return false;

			//
			// Since r11 the NDK contains - in a dedicated source.properties file - revision information which we
			// can use to see whether it's newer or not.
			//
			// The revision is in major.minor.build format and while minor version is usually 0,
			// the build number still counts. Since we have the same major/minor format
			// we can compare the builds. Note that we may only have major.minor in Version and may be 0 in build,
			// so also we always compare source version >= our version
			//
			return sourceVersion >= ourVersion;
		}

		/// <summary>
		/// Trimmed file text equal to myRelease matches at once. Otherwise the first rN&lt;tag&gt;
		/// in the text decides: a lower number fails, a higher number passes, and at an equal
		/// number a missing tag on either side passes, so r10 counts for r10e. Two tags are
		/// compared case-insensitively, so against r10e the text r10f passes and r10d fails.
		/// </summary>
		bool CheckVersionBeforeRelease11 (string releaseFile)
		{
			// Pre r11 releases had the release and in it a tag, which we can use
			string release = File.ReadAllText (releaseFile);
			if (String.IsNullOrWhiteSpace (release))
				return false;

			release = release.Trim ();
			if (String.Compare (release, myRelease, StringComparison.Ordinal) == 0) {
				// we have matching versions, so we don't need to do anything
				return true;
			}

			Match m = releaseRegex.Match (release);
			if (!m.Success)
				return false;

			string ver = m.Groups ["ver"].Value;
			string tag = m.Groups ["tag"].Value;

			long numVer;
			if (!Int64.TryParse (ver, out numVer) || numVer < versionNumber)
				return false;

			if (numVer > versionNumber || String.IsNullOrEmpty (tag) || String.IsNullOrEmpty (VersionTag))
				return true; // We're certain that a higher release number has higher, well, release version! :)

			//
			// When release numbers are the same, we need to compare the tags. Android NDK has tags like:
			//   <no tag>
			//   "beta3"
			//   "b" / "c"
			//
			// We assume that a lexicographic comparison is sufficient since the release item is there only in order
			// to replace a release with a fixed version. The r5b -> r5c came up with a repackaging of the release
			// which was not present on the website. Losing track of which .exe was the "right" one, we decided to
			// add to the suffix so that it wasn't a carbon copy of the initial r5 release.
			//
			return String.Compare (tag, VersionTag, StringComparison.OrdinalIgnoreCase) >= 0;
		}

		protected override void UpdateSourceProperties (string targetBasePath)
		{
			//
			// Nothing to do. We copy the `source.properties` file from the archive if present. In cases where it
			// isn't we use `RELEASE.TXT` to check against our version and assume that if everything matches we
			// don't need to update. If there's no `RELEASE.TXT`, it means that we need to install, thus
			// creating a more or less valid `source.properties` file, which we can use for detection the next time the
			// installer is run.
			//

		}
	}
}
