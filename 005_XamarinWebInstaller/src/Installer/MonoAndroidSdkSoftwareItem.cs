/*
 * Describes the Android SDK component: the MSBuild files, extension files and cross runtimes it
 * expects, and how its version is read. The version comes from the Version and Version.rev files
 * under /Developer/MonoAndroid, joined into one dotted string. Detection runs after the base class
 * check and probes the install tree for an executable cross runtime and an mandroid tool that
 * answers --version. Install wraps the base install and, in offline mode, creates a
 * headless-install marker file in /tmp, which it removes afterwards only if this call created it.
 */
using System;
using System.IO;
using System.Linq;

using Xamarin.Installer.Common;

namespace Xamarin.Web.Installer.Installer
{
	public class MonoAndroidSdkSoftwareItem : XamarinSDKSoftwareItemBase
	{
		const string CODE_POINT = "MfA";

		public MonoAndroidSdkSoftwareItem ()
		    : base ()
		{
		}

		protected override string IconBaseName {
			get { return "icon-row-android"; }
		}

		public override string ShortServerName {
			get {
				return "Xamarin";
			}
		}

		protected override string ExtensionName {
			get {
				return Constants.ProductNames.Android;
			}
		}

		static readonly string[] mfaMSBuildTools = new string[] {
			"Xamarin.Android.Bindings.targets",
			"Xamarin.Android.Build.Tasks.dll",
			"Xamarin.Android.CSharp.targets",
			"Xamarin.Android.Common.targets",
		};

		/// <summary>
		/// Relative paths are built with Path.Combine, so the separators match the platform.
		/// </summary>
		static readonly string[] mfaExtensionFiles = new string[] {
			Path.Combine ("usr", "bin", "generator"),
			Path.Combine ("usr", "lib", "mandroid", "Mono.Android.DebugRuntime-debug.apk"),
			Path.Combine ("usr", "lib", "mandroid", "Mono.Android.DebugRuntime-armeabi.apk"),
		};

		/// <summary>
		/// Detect accepts the install if at least one of these runtimes exists and is executable.
		/// </summary>
		static readonly string[] mfaMonoRuntimes = new string[] {
			Path.Combine ("usr", "bin", "cross-arm"),
			Path.Combine ("usr", "bin", "cross-x86")
		};

		public override void UserInteractionComplete (IUserInteractionState state)
		{
			base.UserInteractionComplete (state);
		}

		protected override string[] ExtensionFiles {
			get { return mfaExtensionFiles; }
		}

		protected override string[] MSBuildFiles {
			get { return mfaMSBuildTools; }
		}

		protected override string MSBuildProductRootDirName {
			get { return Constants.MSBuildAndroidRoot; }
		}

		protected override bool GetExtensionVersion (out string extensionVersion, out System.Version version)
		{
			extensionVersion = null;
			version = null;

			// Builds the rooted path /Developer/MonoAndroid/Version from the platform separator.
			string versionFile = Path.Combine (Path.DirectorySeparatorChar.ToString (), "Developer", "MonoAndroid", "Version");
			if (!File.Exists (versionFile)) {
				Log.Info ("Version information for {0} is unavailable", ExtensionName);
				return false;
			}

			string revFile = Path.Combine (Path.DirectorySeparatorChar.ToString (), "Developer", "MonoAndroid", "Version.rev");
			string rev = null;
			// A missing or empty revision file falls back to revision "0" rather than failing
			// detection; the comparison just loses precision.
			if (!File.Exists (revFile))
				Log.Warning ("Could not determine Xamarin.Android revision, version comparison will be inaccurate.");
			else
				rev = (File.ReadAllText (revFile) ?? String.Empty).Trim ();
			if (String.IsNullOrEmpty (rev))
				rev = "0";

			string displayVer = (File.ReadAllText (versionFile) ?? String.Empty).Trim ();
			if (String.IsNullOrEmpty (displayVer)) {
				Log.Info ("Version information for {0} is invalid", ExtensionName);
				return false;
			}

			displayVer += "." + rev;
			if (!Version.TryParse (displayVer, out version)) {
				Log.Info ("Invalid {0} version format", ExtensionName);
				return false;
			}

			extensionVersion = displayVer;
			return true;
		}

		protected override bool Detect ()
		{
			// A true result from the base check makes this method return false at once; the probes
			// below run only when the base check did not detect the pack.
			bool basePackDetected = base.Detect ();
			if (basePackDetected)
				return false;

			string mfaRoot = Path.Combine (Path.DirectorySeparatorChar.ToString (), "Developer", "MonoAndroid");
			if (!Directory.Exists (mfaRoot)) {
				Log.Info ("Base {0} directory not found.", ExtensionName);
				NeedsInstall = true;
				return false;
			}

			string monoRuntime = null;
			// The loop does not stop at the first match, so the last executable runtime in the
			// list is the one kept.
			foreach (string path in mfaMonoRuntimes) {
				string runtimePath = Path.Combine (mfaRoot, path);
				if (!File.Exists (runtimePath))
					continue;

				if (!Utilities.IsFileExecutable (runtimePath, "Mono runtime", true))
					continue;

				Log.Info ("Found Mono runtime for Xamarin.Android: {0}", runtimePath);
				monoRuntime = runtimePath;
			}

			if (monoRuntime == null) {
				Log.Info ("Mono runtime not found.");
				NeedsInstall = true;
				return false;
			}

			// Unlike a missing root or runtime, a missing or non-executable mandroid returns false
			// without setting NeedsInstall.
			string mandroidPath = Path.Combine (mfaRoot, "usr", "bin", "mandroid");
			if (!File.Exists (mandroidPath) || !Utilities.IsFileExecutable (mandroidPath, $"{ExtensionName} runtime", false)) {
				Log.Info ($"{ExtensionName} runtime not found.");
				return false;
			}

			int exitCode;
			string output = CommonUtilities.RunCommand (mandroidPath, out exitCode, new[] {"--version"});
			if (String.IsNullOrEmpty (output)) {
				Log.Info ($"{ExtensionName} runtime not usable.");
				return false;
			}

			// The tool counts as usable only when its --version output starts with "mandroid ".
			if (!output.StartsWith ("mandroid ", System.StringComparison.Ordinal)) {
				Log.Info ($"Unexpected output format from {ExtensionName} runtime.");
				return false;
			}

			// Once every probe passes, the result is whatever NeedsInstall the base detection left
			// set.
			return NeedsInstall;
		}

		public override bool Install (uint tryNumber)
		{
			bool removeHeadlessMarker = false;
			// The marker is created only when it is absent. The flag records that this call
			// created it, so a marker that existed beforehand is never deleted.
			if (InstallationState.Instance.OfflineMode && !File.Exists (Constants.MonoAndroidHeadlessFlagFile)) {
				try {
					using (StreamWriter tf = File.CreateText (Constants.MonoAndroidHeadlessFlagFile)) {
						tf.WriteLine ("Xamarin Unified Installer");
						removeHeadlessMarker = true;
					}
				} catch {
				}
			}

			try {
				return base.Install (tryNumber);
			} finally {
				if (removeHeadlessMarker && File.Exists (Constants.MonoAndroidHeadlessFlagFile)) {
					try {
						File.Delete (Constants.MonoAndroidHeadlessFlagFile);
					} catch {
					}
				}
			}
		}
	}
}
