/*
 * Decides whether a macOS machine needs a JDK and drives its download and install. NeedsUpdate
 * resets the install state, parses the target version from Info, then picks one of two checks. For
 * the operating system's own Java, it follows the JavaVM framework's CurrentJDK symlink and reads
 * its Info.plist. For the vendor kit, it asks java_home first, then scans
 * /Library/Java/JavaVirtualMachines for a bundle with the needed binaries and a new enough
 * version. Install and download enqueueing do nothing for the OS case except show a modal alert
 * when javac fails; for the vendor kit every download URL carries the licence cookie.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

using Xamarin.Installer.Common;
using Xamarin.MacDev;

using Foundation;
using AppKit;
using Mono.Unix.Native;
using System.Security.Cryptography;

namespace Xamarin.Web.Installer
{
	public class MacJavaSoftwareItem : Installer.BaseSoftwareItem
	{	
		/// <summary>
		/// One shared list instance is assigned to every download URL, so changing it affects all
		/// of them.
		/// </summary>
		static readonly List<WebNameValueItem> OracleCookies = new List<WebNameValueItem> {
			new WebNameValueItem {
				Name = "oraclelicense",
				Value = "a"
			}
		};

		/// <summary>
		/// Paths relative to a JDK home; every one must exist before a directory's version is even
		/// read.
		/// </summary>
		static readonly string[] oracleJavaFiles = new string[] {
			Path.Combine ("bin", "java"),
			Path.Combine ("bin", "javac"),
			Path.Combine ("bin", "jarsigner")
		};

		protected override string IconBaseName {
			get { return "java"; }
		}

		public override string ShortServerName {
			get { return IsAppleJava ? "Apple" : "Xamarin"; }
		}

		public override bool SupportsDownloads {
			get { return Info != null && !Info.IsAppleJava; }
		}

		bool IsAppleJava {
			// A null Info counts as the OS's own Java, which also makes SupportsDownloads false.
			get { return Info == null || Info.IsAppleJava; }
		}

		string JDKName {
			get { return IsAppleJava ? "Apple" : "Oracle"; }
		}
		
		public override string VersionTag {
			get {
				string tag = Info?.UpdateVersion;

				if (string.IsNullOrEmpty (tag))
					return string.Empty;
				// For example an UpdateVersion of "45" yields "u45"; a null or empty value yields
				// an empty tag.
				return 'u' + tag;
			}
		}
		
		public MacJavaSoftwareItem ()
		{
		}

		public override bool NeedsUpdate ()
		{
			// Reset first so results from an earlier call do not survive; the checks below set
			// IsInstalled and InstalledVersion again.
			NeedsInstall = true;
			IsInstalled = false;
			InstalledVersion = null;
			
			Log.Info ("Checking whether {0} JDK needs update/installation", JDKName);
			
			// If Info.Version does not parse, an install is assumed to be needed and no check on
			// disk is made.
			if (!System.Version.TryParse (Info.Version, out System.Version updateVersion)) {
				Log.Error ("Failed to parse {0} JDK update version from '{1}'", JDKName, Info.Version);
				NeedsInstall = true;
			} else {
				string jvmDir = Path.DirectorySeparatorChar + Path.Combine ("System", "Library", "Frameworks", "JavaVM.framework", "Versions");

				NeedsInstall = IsAppleJava ? MacJavaNeedsUpdate (updateVersion, jvmDir) : OracleJavaNeedsUpdate (updateVersion, jvmDir);
			}
			if (NeedsInstall)
				Log.Info ("{0} JDK {1} needs to be installed.", JDKName, Info.Version);

			return NeedsInstall;
		}

		bool OracleJavaNeedsUpdate (Version updateVersion, string systemJavaVMDir)
		{
			string tag = (Info.UpdateVersion as string).SafeTrim ();
			int update;

			// Folds the update number into the fourth component, so Version "1.8.0" with
			// UpdateVersion "45" becomes 1.8.0.45. Unset components (Build is -1 for "1.8") are
			// clamped to 0, and a negative update becomes 0.
			if (!string.IsNullOrEmpty (tag) && int.TryParse (tag, out update)) {
				int major = updateVersion.Major > 0 ? updateVersion.Major : 0;
				int minor = updateVersion.Minor > 0 ? updateVersion.Minor : 0;
				int build = updateVersion.Build > 0 ? updateVersion.Build : 0;

				if (update < 0)
					update = 0;

				updateVersion = new Version (major, minor, build, update);
			}

			string javaHomeTool = Path.Combine (systemJavaVMDir, "Current", "Commands", "java_home");
			// java_home prints the home of the current JDK; its output counts only when it exits
			// with 0 and prints something.
			if (Utilities.IsFileExecutable (javaHomeTool, null, false)) {
				int exitCode;
				string current = CommonUtilities.RunCommand (javaHomeTool, out exitCode).SafeTrim ();

				if (exitCode == 0 && !string.IsNullOrEmpty (current) && IsUpToDateOracleJavaThere (current, updateVersion)) {
					IsInstalled = true;
					return false; // update not needed
				}
			}

			string javaLocation = Path.Combine (Path.DirectorySeparatorChar.ToString (), "Library", "Java", "JavaVirtualMachines");
			// With no vendor JDK directory at all, installation is needed.
			if (!Directory.Exists (javaLocation)) {
				Log.Info ("Java system location does not exist at {0}. Will install {1} JDK blindly", javaLocation, JDKName);
				return true;
			}

			// The first qualifying bundle ends the search; bundles without Contents/Info.plist are
			// skipped.
			foreach (string jdk in Directory.EnumerateDirectories (javaLocation, "*.jdk")) {
				string plist = Path.Combine (jdk, "Contents", "Info.plist");
				if (!Utilities.FileExists (plist, followSymlinks: true))
					continue;

				string home = Path.Combine (jdk, "Contents", "Home");
				if (IsUpToDateOracleJavaThere (home, updateVersion)) {
					Log.Info ("Found {0} JDK at {1}.", JDKName, home);
					IsInstalled = true;
					return false; // new update not needed
				}
			}

			return true;
		}

		bool IsUpToDateOracleJavaThere (string dir, Version updateVersion)
		{
			if (string.IsNullOrEmpty (dir))
				return false;

			// first, check for files which should exist in the Java dir
			foreach (string rel in oracleJavaFiles) {
				if (string.IsNullOrEmpty (rel))
					continue;

				string path = Path.Combine (dir, rel);
				if (!Utilities.FileExists (path, followSymlinks: true))
					return false;
			}

			// 2. Verify version
			string infoPlist;
			// For a bundle's Contents/Home, the parent is Contents, which holds the bundle's
			// Info.plist.
			infoPlist = Path.Combine (dir, "Info.plist");
			if (!Utilities.FileExists (infoPlist, followSymlinks: true)) {
				infoPlist = Path.Combine (dir, "..", "Info.plist");
				if (!Utilities.FileExists (infoPlist, followSymlinks: true)) {
					Log.Warning ("{0} JDK Info.plist not found, will reinstall JDK blindly", JDKName);
					return false;
				}
			}

			string versionString = GetJavaVMVersion (infoPlist, true);

			if (!Version.TryParse (versionString, out Version current)) {
				Log.Info ("Failed to parse {0} JDK version from {1}. Will reinstall Java blindly.", JDKName, versionString);
				return false;
			}

			// Recorded even when older than the target, so the version found is still reported
			// when an install is needed.
			InstalledVersion = current;
			InstalledVersionTag = current.RenderForUser ();

			return current >= updateVersion;
		}
		
		bool MacJavaNeedsUpdate (Version updateVersion, string systemJavaVMDir)
		{
			// Each of the three directory checks below returns true (install needed) on its own.
			string systemJavaVMLocation = Path.DirectorySeparatorChar + Path.Combine ("System", "Library", "Java", "JavaVirtualMachines");
			
			if (!Directory.Exists (systemJavaVMLocation)) {
 				Log.Info ("System Java VM directory not found.");
				return true;
 			}
 			
 			string[] subdirs = Directory.GetDirectories (systemJavaVMLocation);
 			if (subdirs == null || subdirs.Length == 0) {
 				Log.Info ("System Java VM directory is empty.");
 				return true;
 			}
 			
 			if (!Directory.Exists (systemJavaVMDir)) {
 				Log.Info ("System Java framework directory does not exist.");
 				return true;
 			}
			
			string jdkLocation = systemJavaVMDir;
			string currentLink = Path.Combine (jdkLocation, "CurrentJDK");
			Stat stat;

			// lstat examines the link itself rather than its target, which the IsSymlink test
			// depends on.
			if (Syscall.lstat (currentLink, out stat) != 0) {
				Log.Info ("Failed to stat current {0} JDK location.", JDKName);
				return true;
			}
			
			if (!stat.IsSymlink ()) {
				Log.Info ("Current JDK location symbolic link not found.");
				return true;
			}
			
			var currentTarget = new StringBuilder (2048);
			if (Syscall.readlink (currentLink, currentTarget) == -1) {
				Log.Info ("Unable to read current JDK location symbolic link.");
				return true;
			}
			
			jdkLocation = currentTarget.ToString ();
			if (!Directory.Exists (jdkLocation)) {
				Log.Info ("Current JDK location does not exist.");
				return true;
			}
			
			// The plist is read through the link path, not through the resolved target.
			string infoPlist = Path.Combine (currentLink, "Info.plist");
			string currentVersion = GetJavaVMVersion (infoPlist, false);
			if (!string.IsNullOrEmpty (currentVersion)) {
				if (Version.TryParse (currentVersion, out Version javaVMVersion))
					InstalledVersion = javaVMVersion;
				else
					Log.Warning ("Failed to parse installed {0} JDK version", JDKName);
			}
				
			// An unreadable or unparsable version falls back to 1.6, so any target above 1.6 still
			// asks for an install.
			if (InstalledVersion == null) {
				Log.Info ("Unable to detect current {0} JDK version, assuming 1.6", JDKName);
				InstalledVersion = new Version (1, 6);
			}
			
			IsInstalled = true;
			
			// Strictly older means an update is needed; an equal version does not.
			return InstalledVersion < updateVersion;
		}
		
		string GetJavaVMVersion (string infoPlistPath, bool getUpdateInfo = false)
		{
			if (!Utilities.FileExists (infoPlistPath, followSymlinks: true)) {
				Log.Warning ("Current {0} JDK version information not available.", JDKName);
				return null;
			}
				
			// JVMVersion carries the update level and is used by the vendor check;
			// JVMPlatformVersion is the shorter platform version.
			string keyName = getUpdateInfo ? "JVMVersion" : "JVMPlatformVersion";
			string versionString = null;
			PDictionary plist = null;
			if (Utilities.LoadPlist (infoPlistPath, out plist) && plist.TryGetValue ("JavaVM", out PDictionary dict) && dict != null) {
				if (dict.TryGetValue (keyName, out PString str))
					versionString = str?.Value.SafeTrim ();
			}
			
			if (!string.IsNullOrEmpty (versionString) && getUpdateInfo)
				versionString = versionString.Replace ('_', '.');
			
			return versionString;
		}

		public override bool Install (uint tryNumber)
		{
			if (IsAppleJava)
				return InstallAppleJava ();
			
			return base.Install (tryNumber);
		}

		bool InstallAppleJava ()
		{
			// A nonzero exit from javac -version is taken to mean no real JDK, only the OS stub,
			// is present.
			if (!IsJavacValid ()) {
				Log.Info ("No Java or stub JVM installed, waiting for the OS to complete installation.");
				
				using (ThreadWrapper.Get ()) {
					// AppKit alerts must be shown on the main thread; RunModal blocks until the
					// user closes it.
					NSRunLoop.Main.InvokeOnMainThread (() => {
						NSAlert alert = new NSAlert ();
						alert.AlertStyle = NSAlertStyle.Informational;
						alert.MessageText = "Java SDK is being installed.";
						alert.InformativeText = "The operating system is installing the Java SDK. Please follow the instructions and close this window only after the installation is done.";
						alert.RunModal ();
					});
				}
			}
			
			// Reports success whether or not the OS installation has finished.
			return true;
		}

		public override void EnqueueDownloads ()
		{
			if (IsAppleJava)
				return;

			base.EnqueueDownloads ();
		}

		protected override void EnqueueDownloadItem (DownloadServiceWorkItem item)
		{
			// Cookies are set here and in CreateDownloadItemUrl, so URLs made either way carry the
			// licence cookie; null entries are skipped.
			foreach (DownloadItemUrl url in item.Urls) {
				if (url == null)
					continue;
				url.Cookies = OracleCookies;
			}

			base.EnqueueDownloadItem (item);
		}

		protected override DownloadItemUrl CreateDownloadItemUrl (string url)
		{
			var ret = base.CreateDownloadItemUrl (url);
			ret.Cookies = OracleCookies;

			return ret;
		}

		bool IsJavacValid ()
		{
			int exitCode;
			CommonUtilities.RunCommand ("/usr/bin/javac", out exitCode, "-version");
			
			return exitCode == 0;
		}
	}
}
