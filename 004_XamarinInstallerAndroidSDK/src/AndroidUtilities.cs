/*
 * Helpers of the Android SDK installer: host OS names and ABIs as the catalogue spells them,
 * reading source.properties, parsing platform and NDK versions, folder placeholders, checking
 * that a component's files exist and unpacking an archive into the SDK.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

using Kajabity.Tools.Java;

using Xamarin.Installer.Common;

namespace Xamarin.Installer.AndroidSDK
{
	public static class AndroidUtilities
	{
		static readonly Regex platformVersionRegex = new Regex (@"^(?<ver>\d+(\.\d+){0,3})?\s*[-_ ]?\s*(?<tag>[A-Za-z]\w*)?$", RegexOptions.Compiled);
		static readonly Regex ndkReleaseRegex = new Regex (@"android-ndk-r(?<ver>\d+)(?<tag>[a-z]*)", RegexOptions.Compiled);
		static readonly Regex placeholderRegex = new Regex (@"\{(?<name>\w+)\}", RegexOptions.Compiled);

		internal static string GetPlatformOS ()
		{
			switch (AndroidSDKContext.Instance.Platform) {
			case AndroidSDKPlatform.Windows:
				return "windows";
			case AndroidSDKPlatform.Linux:
				return "linux";
			default:
				return "macosx";
			}
		}

		internal static AndroidSystemImageAbi StringToAbi (string abi)
		{
			switch (abi.SafeTrim ()?.ToLowerInvariant ()) {
			case "x86_64":
				return AndroidSystemImageAbi.X86_64;
			case "mips":
				return AndroidSystemImageAbi.Mips;
			case "armeabi-v7a":
				return AndroidSystemImageAbi.ARMV7a;
			case "arm64-v8a":
				return AndroidSystemImageAbi.ARM64_8A;
			default:
				return AndroidSystemImageAbi.X86;
			}
		}

		/// <summary>
		/// Reads a .properties file; a missing or unreadable file gives an empty table.
		/// </summary>
		internal static JavaProperties ReadAndroidProperties (string path)
		{
			var props = new JavaProperties ();
			if (!File.Exists (path))
				return props;
			try {
				using (FileStream fs = File.OpenRead (path))
					props.Load (fs);
			} catch (Exception ex) {
				Logger.Exception ("Failed to read properties file '{0}'", ex, path);
			}
			return props;
		}

		/// <summary>
		/// Splits a platform version such as "7.1.1", "N" or "7.0 rc1" into its version and tag.
		/// Either may be null; text of any other shape gives false.
		/// </summary>
		internal static bool ParsePlatformVersion (string text, out Version version, out string tag)
		{
			version = null;
			tag = null;
			Match m = platformVersionRegex.Match (text.SafeTrim () ?? String.Empty);
			if (!m.Success || (!m.Groups ["ver"].Success && !m.Groups ["tag"].Success))
				return false;

			if (m.Groups ["ver"].Success) {
				string ver = m.Groups ["ver"].Value;
				version = Version.Parse (ver.Contains ('.') ? ver : ver + ".0");
			}
			if (m.Groups ["tag"].Success)
				tag = m.Groups ["tag"].Value;
			return true;
		}

		/// <summary>
		/// Takes the NDK release (e.g. 13) and its tag (e.g. b) from the name of the entry's first
		/// archive, android-ndk-r13b-darwin-x86_64.zip.
		/// </summary>
		internal static void ParseNDKVersionFromGoogleManifest (XmlElement element, XmlNamespaceManager nsmgr, Uri baseURL, out string release, out string releaseTag)
		{
			release = null;
			releaseTag = null;
			string url = element.GetChildElement (nsmgr, "sdk:archives/sdk:archive/sdk:url", true).InnerText.SafeTrim ();
			Match m = ndkReleaseRegex.Match (url);
			if (!m.Success)
				throw new InvalidOperationException (String.Format ("Unable to parse NDK release from '{0}' ({1})", url, baseURL));
			release = m.Groups ["ver"].Value;
			releaseTag = m.Groups ["tag"].Value;
		}

		/// <summary>
		/// Replaces {Name} with the Environment.SpecialFolder of that name (e.g. {UserProfile})
		/// and a leading ~ with the home folder.
		/// </summary>
		public static string ParseDirectoryWithSpecialFolderPlaceholders (string path)
		{
			if (String.IsNullOrEmpty (path))
				return path;
			string home = Environment.GetFolderPath (Environment.SpecialFolder.UserProfile);
			if (path == "~" || path.StartsWith ("~/", StringComparison.Ordinal))
				path = home + path.Substring (1);
			return placeholderRegex.Replace (path, m => {
				Environment.SpecialFolder folder;
				if (!Enum.TryParse (m.Groups ["name"].Value, true, out folder))
					return m.Value;
				return Environment.GetFolderPath (folder);
			});
		}

		internal static string GetLocalBasePath ()
		{
			return Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData);
		}

		internal static string LegacyGetLocalBasePath ()
		{
			return Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData);
		}

		/// <summary>
		/// True when at least one of the files exists below basePath; percentPresent tells how
		/// many of them do.
		/// </summary>
		internal static bool CheckWhetherFilesExist (string basePath, string componentName, List<string> files, out double percentPresent)
		{
			percentPresent = 0;
			if (files == null || files.Count == 0)
				return false;
			int present = files.Count (f => File.Exists (Path.Combine (basePath, f)) || Directory.Exists (Path.Combine (basePath, f)));
			percentPresent = present * 100d / files.Count;
			if (present < files.Count)
				Logger.Debug ("{0}: {1} of {2} files present in '{3}'", componentName, present, files.Count, basePath);
			return present > 0;
		}

		internal static bool InstallArchive (string componentName, string archivePath, bool removeTopLevelDirectory, string targetBasePath, string[] targetPaths)
		{
			string unpackedDir;
			return InstallArchive (out unpackedDir, componentName, archivePath, removeTopLevelDirectory, true, targetBasePath, targetPaths);
		}

		/// <summary>
		/// Unzips the archive (through the host) and copies it into targetBasePath/targetPaths:
		/// the contents of its single top folder when removeTopLevelDirectory is set, else the
		/// top folder itself. Without mergeWithExisting the target folder is emptied first.
		/// unpackedDir is where the archive's top folder's contents ended up.
		/// </summary>
		internal static bool InstallArchive (out string unpackedDir, string componentName, string archivePath, bool removeTopLevelDirectory, bool mergeWithExisting, string targetBasePath, string[] targetPaths)
		{
			unpackedDir = null;
			var parts = new List<string> { targetBasePath };
			if (targetPaths != null)
				parts.AddRange (targetPaths);
			string target = Path.Combine (parts.ToArray ());
			string temp = Path.Combine (Path.GetTempPath (), "android-sdk-unpack-" + Guid.NewGuid ().ToString ("N"));

			try {
				Logger.Info ("Unpacking {0} from '{1}' to '{2}'", componentName, archivePath, target);
				string topDir = CommonUtilities.Helpers.Unzip (temp, archivePath);
				if (String.IsNullOrEmpty (topDir) || !Directory.Exists (topDir)) {
					Logger.Error ("Unpacking archive '{0}' failed", archivePath);
					return false;
				}

				if (!mergeWithExisting && Directory.Exists (target))
					Directory.Delete (target, true);
				if (removeTopLevelDirectory) {
					CommonUtilities.CopyDirectory (topDir, target, true);
					unpackedDir = target;
				} else {
					unpackedDir = Path.Combine (target, Path.GetFileName (topDir));
					CommonUtilities.CopyDirectory (topDir, unpackedDir, true);
				}
				return true;
			} finally {
				if (Directory.Exists (temp))
					Directory.Delete (temp, true);
			}
		}
	}
}
