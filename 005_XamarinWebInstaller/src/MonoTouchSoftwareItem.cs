/*
 * Decides whether Xamarin.iOS must be installed, and installs it. Two candidate roots are tried in
 * order, and the first one where package versions can be read decides the result. That root must
 * also contain one executable Mono runtime and one executable mtouch tool, or it is flagged for
 * install. In offline mode, Install creates a headless marker file in /tmp for the duration of the
 * base install.
 */
using System;
using System.IO;
using Xamarin.Web.Installer.Installer;

namespace Xamarin.Web.Installer
{
	public class MonoTouchSoftwareItem : BaseSoftwareItem
	{
		/// <summary>
		/// Alternative names for each required binary; within a list, the first executable one
		/// found is enough.
		/// </summary>
		static readonly string[] mt_mono_binaries = new string [] { "arm-darwin-mono-boehm", "arm-darwin-mono-sgen", "arm64-darwin-mono-sgen", "mono" };
		static readonly string[] mt_mtouch_binaries = new string [] { "mtouch-32", "mtouch-64", "mtouch" };

		sealed class MonoTouchRoot {
			public string Root;
			public string BinPath;
		}

		/// <summary>
		/// Order matters: the framework location is checked before the older /Developer/MonoTouch
		/// location.
		/// </summary>
		static readonly MonoTouchRoot[] mt_roots = new MonoTouchRoot [] {
			new MonoTouchRoot () {
				Root = "/Library/Frameworks/Xamarin.iOS.framework/Versions/Current",
				BinPath = "bin"
			},
			new MonoTouchRoot () {
				Root = "/Developer/MonoTouch",
				BinPath = Path.Combine ("usr", "bin"),
			},
		};

            public MonoTouchSoftwareItem () : base ()
            {
            }

		protected override string IconBaseName {
			get { return "icon-row-ios"; }
		}

		public override string ShortServerName {
			get {
				return "Xamarin";
			}
		}

		public override bool NeedsUpdate ()
		{
			Log.Info ("Checking whether Xamarin.iOS needs update/installation");
			IsInstalled = false;
			NeedsInstall = true;
			InstalledVersion = null;

			foreach (MonoTouchRoot mt_root in mt_roots) {
				bool foundInstallation;
				bool needsUpdate = NeedsUpdate (mt_root.Root, mt_root.BinPath, out foundInstallation);
				// The first root with readable versions wins and later roots are never checked; if
				// none is detected, the item stays flagged for install.
				if (foundInstallation) {
					IsInstalled = true;
					NeedsInstall = needsUpdate;
					break;
				}
			}

			if (NeedsInstall)
				Log.Info ("Xamarin.iOS {0} needs to be installed.", Info.Version);

			return NeedsInstall;
		}

		/// <summary>
		/// detected becomes true once versions are read, even if the binaries are then missing; in
		/// that case the result is true and InstalledVersion stays null.
		/// </summary>
		bool NeedsUpdate (string basePath, string binPath, out bool detected)
		{
			detected = false;

			Version serverVersion, installedVersion;

			if (!Utilities.GetMacPackageVersions (Constants.ProductNames.MonoTouch, Info.Version, basePath, out serverVersion, out installedVersion)) {
				return true;
			}

			detected = true;

			if (!VerifyMonoTouchIsReallyThere (basePath, binPath)) {
				return true;
			}

			InstalledVersion = installedVersion;

			// Example: installed 8.10.0 against server 8.10.1 returns true, so an update is
			// needed.
			return !(installedVersion >= serverVersion);
		}

		bool VerifyMonoTouchIsReallyThere (string basePath, string binPath)
		{
			string binary;
			bool any_found = false;

			foreach (string mono_binary in mt_mono_binaries) {
				binary = Path.Combine (basePath, binPath, mono_binary);
				//Check both the Mono version that shipped with Xamarin.iOS is there
				if (!Utilities.IsFileExecutable (binary, "Mono", false /* no version */))
					continue;
				Log.Info ("Found Mono runtime {0}", binary); // Just for convenience when debugging the above needs.
				any_found = true;
				break;
			}
			if (!any_found) {
				Log.Info ("Mono runtime not found for Xamarin.iOS in {0}", basePath);
				return false;
			}

			any_found = false;
			foreach (string mtouch_binary in mt_mtouch_binaries) {
				binary = Path.Combine (basePath, binPath, mtouch_binary);
				if (!Utilities.IsFileExecutable (binary, "Xamarin.iOS Utility", false /* no version */))
					continue;
				any_found = true;
				break;
			}
			if (!any_found) {
				Log.Info ("Xamarin.iOS Utility not found for Xamarin.iOS in {0}", basePath);
				return false;
			}

			return true;
		}

		public override bool Install (uint tryNumber)
		{
			bool removeHeadlessMarker = false;

			// The marker is created only when it is absent, and removeHeadlessMarker records that
			// this call owns it; if writing fails, the install still proceeds.
			if (InstallationState.Instance.OfflineMode && !Utilities.FileExists (Constants.MonoTouchHeadlessFlagFile, true)) {
				try {
					using (StreamWriter sw = File.CreateText (Constants.MonoTouchHeadlessFlagFile)) {
						sw.WriteLine ("Xamarin Unified Installer");
						removeHeadlessMarker = true;
					}
				} catch {
				}
			}

			try {
				return base.Install (tryNumber);
			} finally {
				// The finally block deletes only a marker this call created, even when
				// base.Install throws, and it ignores deletion errors.
				if (removeHeadlessMarker && Utilities.FileExists (Constants.MonoTouchHeadlessFlagFile, true)) {
					try {
						File.Delete (Constants.MonoTouchHeadlessFlagFile);
					} catch {
					}
				}
			}
		}

	}
}
