/*
 * Supplies the macOS-specific settings and file operations of the installer configuration. Static
 * state is built once per process: the cache folder under ~/Library/Caches, the first-run content
 * folder, the OS info and the archive handler. Per-instance paths depend on a strings provider
 * chosen in the constructor. ValidateFile picks a checker by file extension; each checker runs
 * hdiutil, tar or bzip2 through CommonUtilities.RunCommand and judges by exit status and output.
 * The file-system members build on FileExists, which follows symbolic links, and on Mono.Posix
 * stat, lstat, readlink, symlink and chmod calls.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Collections.Generic;
using System.Net.NetworkInformation;

using AppKit;
using CoreGraphics;
using Foundation;
using Mono.Unix;
using Mono.Unix.Native;

using Xamarin.MacDev;
using Xamarin.Installer.Common;
using Xamarin.Web.Installer.Installer;

namespace Xamarin.Web.Installer
{
	public class MacUtilitiesConfiguration : UtilitiesConfiguration
	{
		/// <summary>
		/// IsFileExecutable accepts a file only when all three execute bits are present.
		/// </summary>
		const FileAccessPermissions EXECUTABLE_MASK = FileAccessPermissions.OtherExecute | FileAccessPermissions.GroupExecute | FileAccessPermissions.UserExecute;
		static MacInstallationArchiveHandler archiveHandler;
		/// <summary>
		/// Resources are searched in both the entry assembly and the executing assembly.
		/// </summary>
		static readonly List <Assembly> resourceAssemblies = new List <Assembly> {
			Assembly.GetEntryAssembly (),
			Assembly.GetExecutingAssembly ()
		};
			
		IProductStringsProvider stringsProvider;

		static readonly string temporaryDir;
		static readonly string firstRunContentPath;
		static readonly OperatingSystemInfo osinfo;

		string logFilesPath;
		string localBasePath;
		
		static MacUtilitiesConfiguration ()
		{
			temporaryDir = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.Personal), "Library", "Caches", "XamarinInstaller");
			firstRunContentPath = Path.Combine (Path.DirectorySeparatorChar.ToString (), "Library", "Xamarin", "FirstRunContent");
			osinfo = new MacOperatingSystemInfo ();
			
			archiveHandler = new MacInstallationArchiveHandler ();
		}
		
		public MacUtilitiesConfiguration ()
		{
			// InitProduct runs first. If it leaves stringsProvider unset, the universal provider
			// for MacOSX is used, and the provider must exist before the two paths below read
			// InstallerFlavorName.
			InitProduct ();
			if (stringsProvider == null)
				stringsProvider = new UniversalProductStringsProvider (PlatformID.MacOSX);

			localBasePath = Path.Combine (Utilities.UserApplicationDataPath, "Xamarin", stringsProvider.InstallerFlavorName);
			logFilesPath = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.Personal), "Library", "Logs", "XamarinInstaller", stringsProvider.InstallerFlavorName);
		}

		public override string ProductName {
			get { return stringsProvider.ProductName; }
		}

		public override List<Assembly> ResourceAssemblies {
			get {
				return resourceAssemblies;
			}
		}
		public override string TemporaryDirectory {
			get { return temporaryDir; }
		}

		public override OperatingSystemInfo OSInformation {
			get { return osinfo; }
		}

		public override string LogFilesPath {
			get { return logFilesPath; }
		}

		public override string ManifestResourceNamespace {
			get { return stringsProvider.ManifestResourceNamespace; }
		}

		public override string LicenseResourceSuffix {
			get { return "License.txt"; }
		}

		public override string ManifestDownloadRelativeURL {
			get { return stringsProvider.ManifestDownloadRelativeURL; }
		}

		public override string SizesDownloadRelativeURL {
			get { return stringsProvider.SizesDownloadRelativeURL; }
		}

		public override string LocalBasePath {
			get { return localBasePath; }
		}

		public override string SizesResourceName {
			get { return stringsProvider.SizesResourceName; }
		}

		public override string ManifestResourceName {
			get { return stringsProvider.ManifestResourceName; }
		}

		public override global::Xamarin.Web.Installer.Installer.InstallationArchiveHandler ArchiveHandler {
			get { return archiveHandler; }
		}

		public override string BaseTempSubdirectory {
			get { return stringsProvider.InstallerFlavorName; }
		}

		public override string FirstRunContentLocation {
			get { return firstRunContentPath; }
		}

		#region Archive validation
		bool ValidateDmg (string path)
		{
			Log.Info ("Validating DMG archive '{0}'", path);
			int status;
			// hdiutil verify recomputes the image checksum. With -plist its report is a property
			// list whose "calculated" and "expected" dictionaries each hold a "Checksum Value".
			string output = CommonUtilities.RunCommand ("/usr/bin/hdiutil", out status, "verify", path, "-plist");
			if (status != 0) {
				Log.Error ("Failed to verify DMG image '{0}'. Error code {1}.", path, status);
				return false;
			}

			if (String.IsNullOrEmpty (output)) {
				Log.Error ("Failed to read hdiutil output.");
				return false;
			}

			PDictionary dict;
			if (!Utilities.LoadPlistFromXml (output, out dict)) {
				Log.Error ("hdiutil returned data in unexpected format. Unable to verify '{0}'", path);
				return false;
			}

			PDictionary calculated;
			if (!dict.TryGetValue<PDictionary> ("calculated", out calculated) || calculated == null) {
				Log.Error ("hdiutil did not return the calculated checksum of the '{0}' archive", path);
				return false;
			}

			PDictionary expected;
			if (!dict.TryGetValue<PDictionary> ("expected", out expected) || expected == null) {
				Log.Error ("hdiutil did not return the expected checksum of the '{0}' archive", path);
				return false;
			}

			PString calculatedStr;
			if (!calculated.TryGetValue<PString> ("Checksum Value", out calculatedStr) || calculatedStr == null) {
				Log.Error ("hdiutil did not return value for calculated checksum of the '{0}' archive", path);
				return false;
			}
			
			PString expectedStr;
			if (!expected.TryGetValue<PString> ("Checksum Value", out expectedStr) || expectedStr == null) {
				Log.Error ("hdiutil did not return value for expected checksum of the '{0}' archive", path);
				return false;
			}

			// A missing level at any step above fails the check. The final result is an exact,
			// case-sensitive match of the two checksum strings.
			return String.Compare (calculatedStr.Value, expectedStr.Value, StringComparison.Ordinal) == 0;
		}
		
		bool ValidatePkg (string path)
		{
			Log.Info ("Validating PKG archive '{0}'", path);
			// A package that is a directory is reported as invalid rather than skipped, so
			// ValidateFile still counts it as checked.
			if (Directory.Exists (path)) {
				Log.Info ("Package '{0}' is a directory, not performing any validation and assuming it is invalid.", path);
				return false;
			}
				
			int status;
			// tar -t only lists the archive members. A zero exit status together with a non-empty
			// listing counts as valid.
			string output = CommonUtilities.RunCommand ("/usr/bin/tar", out status, "-t", "-f", path);
			if (status != 0) {
				Log.Error ("Failed to verify PKG archive '{0}'. Error code {1}.", path, status);
				return false;
			}

			if (String.IsNullOrEmpty (output)) {
				Log.Error ("PKG archive '{0}' appears to be empty.", path);
				return false;
			}

			return true;
		}

		bool ValidateBz2 (string path)
		{
			Log.Info ("Validating bzip2 archive '{0}'", path);

			int status;
			// bzip2 -t tests integrity without writing anything out, so only the exit status
			// matters and the output is ignored.
			CommonUtilities.RunCommand ("/usr/bin/bzip2", out status, "-t", path);
			if (status != 0) {
				Log.Error ("Failed to verify bzip2 archive '{0}'. Error code {1}.", path, status);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Returns whether the file type has a checker, while isValid carries that checker's
		/// verdict. Empty or missing paths return false with isValid false. Example: "Tools.PKG" is
		/// lowercased to ".pkg", so ValidatePkg runs and the method returns true whatever isValid
		/// becomes; a ".zip" file returns false.
		/// </summary>
		public override bool ValidateFile (string path, out bool isValid)
		{
			isValid = false;

			if (String.IsNullOrEmpty (path))
				return false;

			// Directories pass this check so that directory packages reach ValidatePkg.
			if (!FileExists (path, true) && !Directory.Exists (path))
				return false;

			bool validated = false;
			string ext = Path.GetExtension (path);
			if (!String.IsNullOrEmpty (ext))
				ext = ext.ToLowerInvariant ();
			
			switch (ext) {
				case ".dmg":
					validated = true;
					isValid = ValidateDmg (path);
					break;
					
				case ".pkg":
				case ".mpkg":
					validated = true;
					isValid = ValidatePkg (path);
					break;

				case ".bz2":
					validated = true;
					isValid = ValidateBz2 (path);
					break;
			}

			if (validated)
				Log.Info ("Archive '{0}' is {1}valid.", path, isValid ? String.Empty : "in");
			return validated;
		}
		#endregion

		#region Metadata handler setup
		public override void RegisterSoftwareItemHandlers (Dictionary <string, Type> handlers)
		{
			if (handlers == null)
				throw new ArgumentNullException ("handlers");
			
			// The indexer replaces any existing entry for a key instead of throwing on duplicates
			// as Add would.
			handlers ["MONO"] = typeof (MonoSoftwareItem);
			handlers ["XIOS"] = typeof (MonoTouchSoftwareItem);
			handlers ["MacJDK"] = typeof (MacJavaSoftwareItem);
			handlers ["XAMMAC"] = typeof (XamarinMacSoftwareItem);
			handlers ["MonoDevelop"] = typeof (MonoDevelopSoftwareItem);
			handlers ["VisualStudioMac"] = typeof (VisualStudioMacSoftwareItem);
		}
		#endregion

		public override bool IsFileExecutable (string binaryPath, string name = null, bool silent = false)
		{
			if (String.IsNullOrEmpty (binaryPath))
				throw new ArgumentNullException ("binaryPath");

			if (String.IsNullOrEmpty (name))
				name = binaryPath;

			if (!FileExists (binaryPath, true)) {
				if (!silent)
					Log.Info ("{0} binary not found at '{1}'", name, binaryPath);
				return false;
			}
			
			var fi = new UnixFileInfo (binaryPath);
			// Example: a regular file with mode 0750 lacks other-execute, so the masked value
			// differs from the mask and the file is rejected.
			if (!fi.IsRegularFile || (fi.FileAccessPermissions & EXECUTABLE_MASK) != EXECUTABLE_MASK) {
				if (!silent)
					Log.Info ("{0} binary '{1}' is not executable", name, binaryPath);
				return false;
			}

			return true;
		}

		public override bool IsSpecialFile (string filePath)
		{
			// Missing files, and symbolic links whose target does not exist, return false here
			// before their type is examined.
			if (!FileExists (filePath, true))
				return false;

			bool exists;
			Stat sbuf;
			// A failed stat is treated as an error only when it still reports the path as there.
			// Otherwise the file is simply not special.
			if (!Utilities.GetFileStat (filePath, out sbuf, out exists)) {
				if (exists)
					throw new InvalidOperationException (String.Format ("Could not check the type of file '{0}'.", filePath));
				return false;
			}

			// Regular files and directories are not special.
			return sbuf.IsSymlink () || sbuf.IsBlockDevice () || sbuf.IsCharacterDevice () || sbuf.IsFIFO () || sbuf.IsSocket ();
		}

		public override bool FileExists (string filePath, bool followSymlinks = true)
		{
			// Without link following, the base class answer is final. The variable is reused below
			// for the stat's answer.
			bool exists = base.FileExists (filePath, followSymlinks);
			if (!followSymlinks)
				return exists;

			Stat sbuf;
			if (!Utilities.GetFileStat (filePath, out sbuf, out exists))
				return false;

			if (!sbuf.IsSymlink ())
				return true;

			// For a link, stat follows it, so a dangling link counts as missing.
			if (Syscall.stat (filePath, out sbuf) != 0)
				return false;

			return true;
		}

		public override void CopySpecialFile (string source, string target)
		{
			if (!FileExists (source, true))
				return;

			// symlink fails when the target name already exists, so an existing target is deleted
			// first; lstat sees a link itself, so a dangling link is deleted too.
			if (Syscall.lstat (target, out Stat _) == 0)
				File.Delete (target);

			Stat sbuf;
			// lstat inspects the source itself rather than what a link points to. Only symbolic
			// links are copied; any other type throws.
			if (Syscall.lstat (source, out sbuf) != 0) {
				Log.Error ("Stat failed for file '{0}'. {1}", source, Stdlib.strerror (Stdlib.GetLastError ()));
				throw new InvalidOperationException (String.Format ("Could not check the type of file '{0}'.", source));
			}
			
			if (sbuf.IsSymlink ()) {
				CopySymlink (source, target);
			} else {
				throw new InvalidOperationException ("Unsupported special file type.");
			}
		}
		
		void CopySymlink (string source, string target)
		{
			// The link text is copied verbatim, so a relative link stays relative to the new
			// link's own folder.
			var buf = new StringBuilder (2048);
			
			if (Syscall.readlink (source, buf) == -1)
				throw new InvalidOperationException (String.Format ("Failed to read symbolic link '{0}'. {1}", source, Stdlib.strerror (Stdlib.GetLastError ())));

			if (Syscall.symlink (buf.ToString (), target) == -1)
				throw new InvalidOperationException (String.Format ("Failed to create symbolic link '{0}' -> '{1}'. {2}", target, buf.ToString (), Stdlib.strerror (Stdlib.GetLastError ())));
		}

		public override IImageResourceProvider GetImageResourceProvider ()
		{
			return new MacImageResourceProvider ();
		}

		public override void MakeFileExecutable (string binaryPath)
		{
			if (!FileExists (binaryPath, true))
				return;

			SetFileAttributes (binaryPath, 493); // 0755
		}

		public override void SetFileAttributes (string filePath, int attributes)
		{
			// -1 means leave the permissions alone, and 0 means use the default mode below.
			if (!FileExists (filePath, true) || attributes == -1)
				return;

			var mode = (FilePermissions) attributes;
			if (attributes == 0) {
				mode = (FilePermissions)420; // 0644;
			} else {
				// Any other mode gets owner read added. Example: 192 (0300) becomes 448 (0700).
				if ((mode & FilePermissions.S_IREAD) == 0)
					mode |= FilePermissions.S_IREAD;
			}
				
			// chmod follows symbolic links, so a link's target receives the new mode.
			if (Syscall.chmod (filePath, mode) == -1)
				throw new InvalidOperationException (String.Format ("Failed to set file attributes for '{0}'. {1}", filePath, Stdlib.strerror (Stdlib.GetLastError ())));
		}
	}
}
