/*
 * Supplies the macOS side of the installer configuration: cache, first-run and log locations,
 * product strings, archive validation, the component-id-to-handler table and Unix file operations.
 * Shared paths, OS info and the archive handler are built once in the static constructor and used
 * by every instance. Product-specific paths are set per instance after a strings provider is
 * chosen. Downloaded files are validated by extension, each type by running a system tool and
 * reading its exit code or output. File checks use stat and lstat so symbolic links are resolved
 * or copied as links, and permission changes go through chmod.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using Ionic.Zip;

using Foundation;
using AppKit;

using Mono.Unix;
using Mono.Unix.Native;

using Xamarin.Installer.Common;
using Xamarin.MacDev;

namespace Xamarin.Web.Installer
{
	public class MacUtilitiesConfiguration : UtilitiesConfiguration
	{
		const FileAccessPermissions EXECUTABLE_MASK = FileAccessPermissions.UserExecute |
				FileAccessPermissions.GroupExecute |
				FileAccessPermissions.OtherExecute;

		static MacInstallationArchiveHandler archiveHandler;
		static readonly List<Assembly> resourceAssemblies; 
		
		IProductStringsProvider stringsProvider;
		
		static readonly string temporaryDir;
		static readonly string firstRunContentPath;
		static readonly OperatingSystemInfo osinfo;

		string logFilesPath;
		string localBasePath;
		
		static MacUtilitiesConfiguration ()
		{
			// Personal is the user's home directory on macOS, so this is
			// ~/Library/Caches/XamarinInstaller.
			temporaryDir = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.Personal), "Library", "Caches", "XamarinInstaller");
			// The leading separator string makes Path.Combine start at the root, giving
			// /Library/Xamarin/FirstRunContent.
			firstRunContentPath = Path.Combine (Path.DirectorySeparatorChar.ToString (), "Library", "Xamarin", "FirstRunContent");
			osinfo = new MacOperatingSystemInfo ();
			archiveHandler = new MacInstallationArchiveHandler();

			// Both the entry and the executing assembly are searched for resources. When they are
			// the same assembly, it appears twice.
			resourceAssemblies = new List<Assembly>() { Assembly.GetEntryAssembly(), Assembly.GetExecutingAssembly() };
		}
		
		public MacUtilitiesConfiguration ()
		{
			// stringsProvider must be set before the two paths below, because both end in its
			// InstallerFlavorName. If it is still null after InitProduct, a universal provider for
			// MacOSX is used.
			InitProduct();
			if (stringsProvider == null) {
				stringsProvider = new UniversalProductStringsProvider (PlatformID.MacOSX);
			}
			
			localBasePath = Path.Combine(Utilities.UserApplicationDataPath, "Xamarin",
				stringsProvider.InstallerFlavorName);
			logFilesPath = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.Personal), "Library", "Logs", "XamarinInstaller", stringsProvider.InstallerFlavorName);
		}
		
		public override string ProductName {
			get {return stringsProvider.ProductName;}
		}
		
		public override List<Assembly> ResourceAssemblies {
			get { return resourceAssemblies; }
		}
		
		public override string TemporaryDirectory {
			get {return temporaryDir;}
		}

		public override OperatingSystemInfo OSInformation {
			get { return osinfo; }
		}

		public override string LogFilesPath {
			get {return logFilesPath;}
		}
		
		public override string ManifestResourceNamespace {
			get { return stringsProvider.ManifestResourceNamespace; }
		}

		public override string LicenseResourceExtension {
			get { return ".txt"; }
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

		public override Installer.InstallationArchiveHandler ArchiveHandler {
			get {return archiveHandler;}
		}

		public override string BaseTempSubdirectory {
			get { return stringsProvider.InstallerFlavorName; }
		}

		public override string FirstRunContentLocation {
			get { return firstRunContentPath; }
		}
		
		bool ValidateDmg (string path)
		{
			Log.Info ("Validating DMG archive '{0}'", path);
			int exitCode = 0;
			// hdiutil verify with -plist prints an XML property list. A non-zero exit code means
			// the image failed verification or could not be read.
			string output = CommonUtilities.RunCommand ("/usr/bin/hdiutil", out exitCode, "verify", path, "-plist");
			if (exitCode != 0) {
				Log.Error ("Failed to verify DMG image '{0}'. Error code {1}.", path, exitCode);
				return false;
			}

			if (String.IsNullOrEmpty (output)) {
				Log.Error ("Failed to read hdiutil output.");
				return false;
			}
			PDictionary plist = null;
			if (!Utilities.LoadPlistFromXml(output, out plist)) {
				Log.Error("hdiutil returned data in unexpected format. Unable to verify '{0}'", path);
				return false;
			}

			PDictionary calculated;
			// Each of the four lookups below must succeed: the calculated and expected
			// dictionaries and their "Checksum Value" entries. If any is missing, the image is
			// reported invalid rather than assumed good.
			if (!plist.TryGetValue<PDictionary>("calculated", out calculated) || calculated == null) {
				Log.Error("hdiutil did not return the calculated checksum of the '{0}' archive", path);
				return false;
			}
			
			PDictionary expected;
			if (!plist.TryGetValue<PDictionary>("expected", out expected) || expected == null) {
				Log.Error("hdiutil did not return the expected checksum of the '{0}' archive", path);
				return false;
			}

			PString calculatedStr;
			if (!calculated.TryGetValue<PString>("Checksum Value", out calculatedStr) || calculatedStr == null) {
				Log.Error("hdiutil did not return value for calculated checksum of the '{0}' archive", path);
				return false;
			}

			PString expectedStr;
			if (!expected.TryGetValue<PString>("Checksum Value", out expectedStr) || expectedStr == null) {
				Log.Error("hdiutil did not return value for expected checksum of the '{0}' archive", path);
				return false;
			}
			
			// The comparison is ordinal, so the checksums match only when the strings are
			// identical, case included.
			return String.Compare (calculatedStr.Value, expectedStr.Value, StringComparison.Ordinal) == 0;
		}
		
		bool ValidatePkg (string path)
		{
			Log.Info ("Validating PKG archive '{0}'", path);
			// Bundle-style packages are directories that tar cannot read, so they are rejected
			// without inspection.
			if (Directory.Exists (path)) {
				Log.Info ("Package '{0}' is a directory, not performing any validation and assuming it is invalid.", path);
				return false;
			}

			int exitCode = 0;
			// tar -t lists the archive members. A flat package is accepted only if tar lists it
			// without error and prints at least one entry.
			string output = CommonUtilities.RunCommand ("/usr/bin/tar", out exitCode, "-t", "-f", path);
			if (exitCode != 0) {
				Log.Error ("Failed to verify PKG archive '{0}'. Error code {1}.", path, exitCode);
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
			int exitCode = 0;
			// bzip2 -t tests integrity by decompressing without writing. Its output is ignored and
			// only the exit code decides.
			CommonUtilities.RunCommand ("/usr/bin/bzip2", out exitCode, "-t", path);
			if (exitCode != 0) {
				Log.Error ("Failed to verify bzip2 archive '{0}'. Error code {1}.", path, exitCode);
				return false;
			}

			return true;
		}
		
		/// <summary>
		/// The return value says whether the file is a recognized archive type, and isValid carries
		/// the verdict. A false return tells the caller no check here applied. A null, empty or
		/// missing path returns false with isValid false.
		/// </summary>
		public override bool ValidateFile (string path, out bool isValid)
		{
			isValid = false;
			if (String.IsNullOrEmpty (path) || (!FileExists (path, true) && !Directory.Exists (path)))
				return false;

			bool isArchiveType = false;
			string ext = Path.GetExtension (path);
			if (!String.IsNullOrEmpty (ext)) {
				// Lowercasing makes the match case-insensitive, so "Tools.PKG" reaches
				// ValidatePkg. A path with no extension matches no case.
				ext = ext.ToLowerInvariant ();
			}

			switch (ext) {
				case ".dmg":
					isArchiveType = true;
					isValid = ValidateDmg (path);
					break;

				case ".pkg":
				case ".mpkg":
					isArchiveType = true;
					isValid = ValidatePkg (path);
					break;
				
				case ".bz2":
					isArchiveType = true;
					isValid = ValidateBz2 (path);
					break;
			}
			
			if (isArchiveType) {
				// Prints "is valid." or "is invalid." by adding "in" only on failure.
				Log.Info ("Archive '{0}' is {1}valid.", path, isValid ? String.Empty : "in");
			}

			return isArchiveType;
		}
		
		public override void RegisterSoftwareItemHandlers (Dictionary<string, Type> handlers)
		{
			if (handlers == null)
				throw new ArgumentNullException ("handlers");

			// Indexer assignment replaces any handler already registered under the same id, where
			// Add would throw.
			handlers ["MONO"] = typeof (MonoSoftwareItem);
			handlers ["XIOS"] = typeof (MonoTouchSoftwareItem);
			handlers ["MacJDK"] = typeof(MacJavaSoftwareItem);
			handlers ["XAMMAC"] = typeof (Xamarin.Web.Installer.Installer.XamarinMacSoftwareItem);

			handlers ["MonoDevelop"] = typeof(Xamarin.Web.Installer.Installer.MonoDevelopSoftwareItem);
			handlers ["VisualStudioMac"] = typeof(Xamarin.Web.Installer.Installer.VisualStudioMacSoftwareItem);
			handlers ["DotNetCore10"] = typeof(Xamarin.Web.Installer.Installer.DotnetCore10);
		}

		public override bool IsFileExecutable (string binaryPath, string name = null, bool silent = false)
		{
			if(String.IsNullOrEmpty(binaryPath))
				throw new ArgumentNullException("binaryPath");
			if (String.IsNullOrEmpty (name))
				name = binaryPath;

			if (!FileExists (binaryPath, true)) {
				if (!silent)
					Log.Info ("{0} binary not found at '{1}'", name, binaryPath);
				return false;
			}
		
			var info = new UnixFileInfo(binaryPath);
			// All three execute bits must be set on a regular file. Mode 755 passes, while 744
			// fails because group and others cannot execute.
			if (!info.IsRegularFile || (info.FileAccessPermissions & EXECUTABLE_MASK) != EXECUTABLE_MASK) {
				if (!silent)
					Log.Info ("{0} binary '{1}' is not executable", name, binaryPath);
				return false;
			}
			
			return true;
		}
		
		public override bool IsSpecialFile (string filePath)
		{
			if (!FileExists (filePath, true))
				return false;
			
			Stat st;
			bool exists;
			// If stat fails for a file that still exists, its type is unknown and an exception is
			// raised. A file that vanished in between simply counts as not special.
			if (!Utilities.GetFileStat (filePath, out st, out exists)) {
				if (exists)
					throw new InvalidOperationException (String.Format ("Could not check the type of file '{0}'.", filePath));
				return false;
			}
			
			// Symlinks, devices, FIFOs and sockets are special; regular files and directories are
			// not.
			return (st.IsSymlink () || st.IsBlockDevice () || st.IsCharacterDevice () || st.IsFIFO () || st.IsSocket ());
		}

		public override bool FileExists(string filePath, bool followSymlinks = true)
		{
			// Without link following, the base result is returned as is. With it, the base result
			// is replaced by the checks below.
			bool exists = base.FileExists (filePath, followSymlinks);
			if (!followSymlinks)
				return exists;

			Stat st;
			if (!Utilities.GetFileStat (filePath, out st, out exists))
				return false;

			// An entry that can be stat'ed and is not a link exists. A link is followed with stat,
			// which fails for a dangling link, so a link to a missing target counts as absent.
			if (!st.IsSymlink ())
				return true;

			// Symlink - let's follow and try again
			if (Syscall.stat (filePath, out st) != 0)
				return false;

			return true;
		} 
		
		public override void CopySpecialFile (string source, string target)
		{
			if (!FileExists (source, true))
				return;
			
			// symlink() fails when the target name already exists, so any existing target is
			// removed first; lstat sees a link itself, so a dangling link is removed too.
			if (Syscall.lstat (target, out Stat _) == 0)
				File.Delete (target);

			Stat st;
			// lstat examines the link itself, not the file it points to.
			if (Syscall.lstat (source, out st) != 0) {
				Log.Error ("Stat failed for file '{0}'. {1}", source, Stdlib.strerror (Stdlib.GetLastError ()));
				throw new InvalidOperationException (String.Format ("Could not check the type of file '{0}'.", source));
			}

			if (st.IsSymlink ()) {
				CopySymlink (source, target);
				return;
			}
			
			// Devices, FIFOs and sockets are not copied; callers get an exception instead.
			throw new InvalidOperationException ("Unsupported special file type.");
		}
		
		void CopySymlink (string source, string target)
		{
			// The link text is read into a 2048-character buffer and recreated verbatim, so a
			// relative link stays relative to its new location.
			var linkBuf = new StringBuilder (2048);
			if (Syscall.readlink(source, linkBuf) == -1)
				throw new InvalidOperationException (String.Format ("Failed to read symbolic link '{0}'. {1}", source, Stdlib.strerror (Stdlib.GetLastError ())));
			
			if (Syscall.symlink (linkBuf.ToString (), target) == -1)
				throw new InvalidOperationException (String.Format ("Failed to create symbolic link '{0}' -> '{1}'. {2}", target, linkBuf.ToString (), Stdlib.strerror (Stdlib.GetLastError ())));
		}

		public override IImageResourceProvider GetImageResourceProvider ()
		{
			return new MacImageResourceProvider ();
		}
		
		public override void MakeFileExecutable (string binaryPath)
		{
			if (!FileExists (binaryPath, true))
				return;

			// Octal 755 (decimal 493) is rwxr-xr-x, which meets IsFileExecutable's all-three-bits
			// test.
			SetFileAttributes (binaryPath, Convert.ToInt32 ("755", 8));
		}

		public override void SetFileAttributes (string filePath, int attributes)
		{
			// An attributes value of -1 leaves the mode unchanged, and a missing file is ignored
			// without error.
			if (!FileExists (filePath, true) || attributes == -1)
				return;

			var attr = (FilePermissions)attributes;
			// A value of 0 selects the default 644 (rw-r--r--). Any other mode keeps its bits but
			// always gains owner read; for example, octal 200 (write-only) becomes 600.
			if (attributes == 0) {
				// Set 644
				attr = (FilePermissions)(Convert.ToInt32 ("644", 8));
			} else {
				// Do not allow removal of the owner's ability to read
				if ((attr & FilePermissions.S_IRUSR) == 0) {
					attr |= FilePermissions.S_IRUSR;
				}
			}

			// chmod follows symbolic links, so for a link it is the target's mode that changes.
			if (Syscall.chmod(filePath,  attr) == -1)
				throw new InvalidOperationException (String.Format ("Failed to set file attributes for '{0}'. {1}", filePath, Stdlib.strerror (Stdlib.GetLastError ())));
		}
	}
}
