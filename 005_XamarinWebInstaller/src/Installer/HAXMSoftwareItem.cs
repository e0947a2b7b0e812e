/*
 * Decides whether the emulator's acceleration kernel extension must be installed, and installs it
 * from a downloaded archive when asked. NeedsUpdate finds the installed version by locating the
 * extension bundle with kextfind and reading its Info.plist. It then checks the CPU vendor and the
 * VT-x and NX feature flags through sysctl, stores host RAM in a field, and compares the installed
 * version with the offered one. CustomArchiveInstallation unzips into a fresh temporary folder,
 * where InstallHAXM runs the bundled shell script twice with elevated rights: first a check-only
 * run, then the real install with a memory size taken from the stored RAM. NeedsUpdate must
 * therefore run before installation for the memory sizing to use the real RAM.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using MonoDevelop.MacInterop;
using Xamarin.Installer.Common;
using Xamarin.MacDev;

namespace Xamarin.Web.Installer.Installer {
	public class HAXMSoftwareItem : BaseSoftwareItem {
		const ulong DefaultRAMSize = 2147483648uL; // 2 GB

		/// <summary>
		/// Host RAM in bytes, set by NeedsUpdate only after the CPU check passes; it is 0 when
		/// unknown or never set, which makes InstallHAXM fall back to the 2 GB default.
		/// </summary>
		ulong host_ram_size;

		const string HAXMInstallScriptName = "silent_install.sh";
		const string HAXMDocsURL = "https://software.intel.com/en-us/android/articles/installation-instructions-for-intel-hardware-accelerated-execution-manager-mac-os-x";

		const string HAXMBundleId = "com.intel.kext.intelhaxm";

		/// <summary>
		/// Authorization handle passed by reference into each privileged script run, so whatever a
		/// run stores there stays in this field for the next run.
		/// </summary>
		AuthorizationServices auth;

		public HAXMSoftwareItem ()
		{
		}

		public override string ShortServerName {
			get { return "Xamarin"; }
		}

		protected override string IconBaseName {
			get {
				return "haxm";
			}
		}

		/// <summary>
		/// Both flags are cleared first, so an early return from the CPU check leaves NeedsInstall
		/// false even when the driver is missing.
		/// </summary>
		public override bool NeedsUpdate ()
		{
			NeedsInstall = false;
			IsInstalled = false;
			Log.Info ("Checking whether HAXM needs to be installed/updated");

			Version host_haxm_version;
			IsInstalled = Detect (out host_haxm_version);

			if (IsInstalled && host_haxm_version != null) {
				Log.Info ("Detected HAXM v{0}", host_haxm_version);
				InstalledVersion = host_haxm_version;
			}

			bool validCPU, vtSupported, nxSupported;

			// Each missing feature is logged separately; a flag left false because its sysctl
			// query failed is reported as unsupported as well.
			if (!Supports_VTX_NX (out validCPU, out vtSupported, out nxSupported)) {
				if (!validCPU) {
					Log.Error ("HAXM requires Intel CPU");
				}

				if (!vtSupported) {
					Log.Error ("VT-X (virtualization) CPU feature required by HAXM is disabled or unavailable.");
				}

				if (!nxSupported) {
					Log.Error ("NX (DEP or data execution prevention) CPU feature required by HAXM is disabled.");
				}

				Log.Info ("It might be necessary to turn the VT-X (virtualization) and NX (data execution prevention) features on in your machine's BIOS");

				LogMoreInfo ();

				return false;
			}

			host_ram_size = GetRAMSize ();

			Version haxm_update_version;
			if (!Version.TryParse (Info.Version, out haxm_update_version)) {
				Log.Error (
					"Failed to parse HAXM update version from {0}, will use version 0.0.0.0 instead"
				);
				haxm_update_version = new Version (0, 0, 0, 0);
			}

			// A null version means Detect found nothing usable. Example: detected 7.5.1 against
			// offered 7.6.0 gives true, and detected 7.6.0 gives false.
			NeedsInstall = host_haxm_version == null || (host_haxm_version != null && host_haxm_version < haxm_update_version);

			return NeedsInstall;
		}

		protected override bool CustomArchiveInstallation (string file, bool needsAdminRights)
		{
			// Picks random hex-named folders under the temp path until one does not exist yet, so
			// leftovers from an earlier extraction are never reused.
			var rnd = new Random ();
			string workDir;
			do {
				workDir = Path.Combine (Path.GetTempPath (), string.Format ("x-haxm-{0:x}", rnd.Next ()));
			} while (Directory.Exists (workDir));

			Directory.CreateDirectory (workDir);

			// The folder is deleted even when unzipping or installing throws; exceptions propagate
			// to the caller, so reaching the return means the install script succeeded.
			try {
				InstallHAXM (Utilities.Unzip (workDir, file));
			} finally {
				CommonUtilities.DeleteDirectoryRecursively (workDir);
			}

			return true;
		}

		/// <summary>
		/// Relies on host_ram_size having been set by NeedsUpdate. Throws InvalidOperationException
		/// when the script is missing, cannot be made executable, the check-only run fails or the
		/// install run exits non-zero; on success it only logs diagnostics.
		/// </summary>
		void InstallHAXM (string filesdir)
		{
			var installer_path = Path.Combine (filesdir, HAXMInstallScriptName);

			if (!File.Exists (installer_path)) {
				Log.Error ("HAXM silent install script '{0}' doesn't exist", installer_path);
				throw new InvalidOperationException ("HAXM installation script not found");
			}

			if (!IsInstallScriptValid (installer_path)) {
				throw new InvalidOperationException ("HAXM silent installation script is invalid");
			}

			ulong ramSize;
			string output;
			int haxmExitCode;
			bool useNonDefaultRAM;

			// We first perform a system suitability check in silent mode, that will not install HAXM.
			// This will also alert us if in the future HAXM fails to install because of hardware/configuration issues.
			output = RunInstallScript (filesdir, installer_path, out haxmExitCode, "-c");

			if (haxmExitCode != 0) {
				Log.Error ("HAXM system suitability check failed with error code {0}", haxmExitCode);

				if (!string.IsNullOrEmpty (output)) {
					Log.Error ("HAXM silent install script output follows");
					Log.Error (output);
				}

				throw new InvalidOperationException ("HAXM system check failed");
			}

			if (!string.IsNullOrEmpty (output)) {
				Log.Debug ("HAXM check output: ");
				Log.Debug (output);
			}

			// When the host has more RAM than the 2 GB HAXM default, let HAXM use half of it; otherwise keep the default.
			var host_recommended_ram = (host_ram_size > 0 && host_ram_size > DefaultRAMSize)
				? host_ram_size / 2
				: DefaultRAMSize;

			ramSize = host_recommended_ram / 1024 / 1024; // From Bytes to MB
			// Example: a 16 GB host halves to 8589934592 bytes, which is 8192 MB, so -m 8192 is
			// sent. A 3 GB host halves to 1536 MB, not above 2048, so no -m is sent. Unknown RAM
			// (0) also keeps 2048.
			useNonDefaultRAM = ramSize > 2048;

			// Puts the installer's log beside the tool's own log, so logs/install.log becomes
			// logs/install-haxm.txt.
			var haxmLogPath = Path.Combine (Path.GetDirectoryName (Utilities.LogFilePath), Path.GetFileNameWithoutExtension (Utilities.LogFilePath) + "-haxm.txt");

			Log.Info ("Invoking HAXM silent installation script");
			if (useNonDefaultRAM) {
				Log.Info ("Configuring HAXM to use {0}MB of RAM when running (HAXM default is {1}MB)", ramSize, 2048ul);
			} else {
				Log.Info ("Using default HAXM RAM size ({0}MB)", 2048ul);
			}
			Log.Info ("HAXM installation log file (created by HAXM installer, it may NOT exist): {0}", haxmLogPath);

			// The arguments end up either as -m <MB> -log <path> or as just -log <path>.
			var installArgs = new List<string> ();
			if (useNonDefaultRAM) {
				installArgs.Add ("-m");
				installArgs.Add (ramSize.ToString ());
			}
			installArgs.Add ("-log");
			installArgs.Add (haxmLogPath);

			output = RunInstallScript (filesdir, installer_path, out haxmExitCode, installArgs.ToArray ());

			if (!string.IsNullOrEmpty (output)) {
				Log.Debug ("HAXM install output: ");
				Log.Debug (output);
			}

			// On failure the installer's own log is copied into the tool's log if the installer
			// wrote one.
			if (haxmExitCode != 0) {
				Log.Error ("HAXM silent installer failed with exit code {0}", haxmExitCode);

				if (File.Exists (haxmLogPath)) {
					Log.Error ("HAXM installation log follows");
					Log.FileContents (LogErrorLevel.Error, haxmLogPath, null);
				}

				throw new InvalidOperationException ("HAXM system check failed");
			}

			LogInstallationInfo ();
		}

		void LogMoreInfo ()
		{
			Log.Info ("Please refer to the HAXM documentation for more information: {0}", HAXMDocsURL);
		}

		/// <summary>
		/// Sets the execute bit at most once and then reports whether the file is executable.
		/// </summary>
		bool IsInstallScriptValid (string scriptPath)
		{
			if (!Utilities.IsFileExecutable (scriptPath)) {
				Utilities.MakeFileExecutable (scriptPath);
			}

			return Utilities.IsFileExecutable (scriptPath);
		}

		/// <summary>
		/// Returns true only with a parsed version taken from the trimmed
		/// CFBundleShortVersionString. Every false path leaves installedVersion null, including a
		/// failed TryParse, which sets it to null.
		/// </summary>
		bool Detect (out Version installedVersion)
		{
			var extensionDir = GetExtensionDir ();

			installedVersion = null;

			var infoSheetPath = string.IsNullOrEmpty(extensionDir) ? null : Path.Combine (extensionDir, "Contents", "Info.plist");

			// There is no, or not complete, HAXM Installation
			if (string.IsNullOrEmpty (infoSheetPath) || !File.Exists (infoSheetPath)) {
				Log.Info ("HAXM info sheet doesn't exist at {0}", infoSheetPath);
				return false;
			}

			PDictionary infoSheet;
			if (!Utilities.LoadPlist (infoSheetPath, out infoSheet))
				return false;

			PString shortVersion;
			if (!infoSheet.TryGetValue ("CFBundleShortVersionString", out shortVersion)) {
				Log.Info ("Unable to determine HAXM version from {0}, no version key", infoSheetPath);
				return false;
			}

			var trimmed = shortVersion.Value.SafeTrim ();
			if (string.IsNullOrEmpty (trimmed)) {
				Log.Info ("Unable to determine HAXM version from {0}, version key has empty value", infoSheetPath);
				return false;
			}

			if (!Version.TryParse (trimmed, out installedVersion)) {
				Log.Info ("Unable to determine HAXM version from {0}, version string \"{1}\" cannot be parsed as a valid version", infoSheetPath, trimmed);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Asks kextfind where the bundle identifier is installed. A non-zero exit gives null,
		/// while a zero exit returns the trimmed output, which Detect treats as not installed when
		/// it is empty.
		/// </summary>
		string GetExtensionDir ()
		{
			int exitCode;
			var output = CommonUtilities.RunCommand ("/usr/sbin/kextfind", out exitCode, false, psi => {
				psi.RedirectStandardError = false; // Don't redirect. Suppress errors as they're normal if the
				psi.StandardErrorEncoding = null; // extension isn't installed.
			}, new string[]{ "-b", HAXMBundleId });

			return exitCode == 0 ? output.SafeTrim () : null;
		}

		/// <summary>
		/// Reads hw.memsize in bytes; returns 0 when sysctl fails or the value is not an unsigned
		/// number.
		/// </summary>
		ulong GetRAMSize ()
		{
			string val;
			ulong size = 0;

			if (!Utilities.RunSysctl ("hw.memsize", out val) || !ulong.TryParse (val, out size)) {
				Log.Warning ("Failed to determine RAM size");
				return 0;
			}

			return size;
		}

		/// <summary>
		/// Returns true only when the vendor, VMX and XD checks all pass. All flags start false,
		/// and an early return after a failed sysctl leaves the flags not yet checked false.
		/// </summary>
		bool Supports_VTX_NX (out bool validCPU, out bool vtSupported, out bool nxSupported)
		{
			/*
			 * We're not going to check whether the user machine should support HAXM, otherwise we should choose the right
			 * Intel CPUs and their Microarchitecture families accordingly, but deciding which CPUs to exclude would involve
			 * a lot of additional hardcoding in future, so if the HAXM installation doesn't support the user's machine, HAXM
			 * will take care of that by showing error messages.
			 */

			Log.Debug ("Detecting CPU and its capabilities");
			
			validCPU = false;
			vtSupported = false;
			nxSupported = false;
			
			// Sample --> "GenuineIntel"
			string val;

			if (!Utilities.RunSysctl ("machdep.cpu.vendor", out val)) {
				Log.Info ("Unable to determine CPU vendor");
				return false;
			}

			validCPU = string.Compare (val, "GenuineIntel", StringComparison.OrdinalIgnoreCase) == 0;

			Log.Debug ("CPU Manufacturer: {0}", val);

			// The CPU name is "nice to know, not mandatory"
			if (Utilities.RunSysctl ("machdep.cpu.brand_string", out val, true)) {
				Log.Debug ("CPU Name: {0}", val);
			}

			// VMX (Intel Virtualization - VT-X)
			// NX (Used for DEP - Data Execution Prevention), reported as XD in the extended features
			if (!Utilities.RunSysctl ("machdep.cpu.features", out val)) {
				Log.Info ("Unable to determine whether CPU supports the VT-X feature");
				return false;
			}

			// Sample --> "FPU VME DE PSE TSC MSR PAE MCE CX8 APIC SEP MTRR PGE MCA CMOV PAT PSE36 CLFSH DS ACPI MMX
			// FXSR SSE SSE2 SS HTT TM PBE SSE3 DTES64 MON DSCPL VMX SMX EST TM2 SSSE3 CX16 TPR PDCM SSE4.1 xTPR"
			vtSupported = val.Split (' ').Contains ("VMX", StringComparer.OrdinalIgnoreCase);

			// Sample --> "SYSCALL XD EM64T LAHF RDTSCP TSCI"
			if (!Utilities.RunSysctl ("machdep.cpu.extfeatures", out val)) {
				Log.Info ("Unable to determine whether CPU supports the NX feature");
				return false;
			}

			// Tokens are split on single spaces and matched whole and case-insensitively, so a
			// feature name embedded in a longer token does not count; NX shows up here as the XD
			// token.
			nxSupported = val.Split (' ').Contains ("XD", StringComparer.OrdinalIgnoreCase);

			return validCPU && vtSupported && nxSupported;
		}

		/// <summary>
		/// Logs the extension location and kextstat's entry for it as diagnostics only; nothing
		/// here changes the install result.
		/// </summary>
		void LogInstallationInfo ()
		{
			var dir = GetExtensionDir ();

			Log.Debug ("HAXM extension dir: {0}", string.IsNullOrEmpty (dir) ? "not found" : dir);

			int exitCode;
			var output = CommonUtilities.RunCommand ("/usr/sbin/kextstat", out exitCode, new string[]{ "-b", HAXMBundleId }).SafeTrim ();

			if (!string.IsNullOrEmpty(output)) {
				Log.Debug ("HAXM extension status:");
				Log.Debug (output);
			}
		}

		/// <summary>
		/// Runs the script with elevated rights from inside workDir, so relative paths used during
		/// the run resolve against the extracted files. The previous process-wide current directory
		/// is restored even when the run throws.
		/// </summary>
		string RunInstallScript (string workDir, string scriptPath, out int exitCode, params string[] args)
		{
			var oldWorkDir = Directory.GetCurrentDirectory ();

			try {
				Directory.SetCurrentDirectory (workDir);
				return Utilities.RunWithPrivileges<string> (null, null, true, ref auth, out exitCode, scriptPath, args);
			} finally {
				Directory.SetCurrentDirectory (oldWorkDir);
			}
		}
	}
}
