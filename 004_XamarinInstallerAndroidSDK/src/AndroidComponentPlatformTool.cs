/*
 * Installs the platform tools package into its fixed folder under the SDK root, detects it through
 * the revision in its source.properties, and rewrites that file after a successful install. Init
 * selects adb on Linux and Mac, or adb.exe on Windows, as the file whose presence is checked, and
 * throws on any other platform.
 */
using System;
using System.Collections.Generic;
using Kajabity.Tools.Java;
using Xamarin.Installer.Common;
using Xamarin.AndroidTools;
using AndroidExtensions = Xamarin.AndroidTools.Extensions;
using IOPath = System.IO.Path;

namespace Xamarin.Installer.AndroidSDK
{
	class AndroidComponentPlatformTool : AndroidComponentBase
	{
		public override string Name {
			get { return PLATFORM_TOOLS_COMPONENT_NAME; }
		}

		public override string OS {
			get {
				return AndroidUtilities.GetPlatformOS ();
			}
		}

		internal AndroidComponentPlatformTool (AndroidSDKInstaller installer)
			: base (installer)
		{
		}

		internal override void Init (AndroidComponentDescriptorBase descriptor, Uri repositoryUrl)
		{
			base.Init (descriptor, repositoryUrl);
			switch (AndroidSDKContext.Instance.Platform) {
			case AndroidSDKPlatform.Linux:
			case AndroidSDKPlatform.Mac:
				ExistenceCheckPaths = new List <string> {
					IOPath.Combine (PLATFORM_TOOLS_COMPONENT_NAME, "adb"),
				};
				break;

			case AndroidSDKPlatform.Windows:
				ExistenceCheckPaths = new List <string> {
					IOPath.Combine (PLATFORM_TOOLS_COMPONENT_NAME, "adb.exe"),
				};
				break;

			default:
				throw new InvalidOperationException ("Unsupported platform");
			}
		}

		/// <summary>
		/// A false result from DoInstall and a thrown exception both end in one
		/// InvalidOperationException. Metadata is written only after success.
		/// </summary>
		internal override void Install (string archivePath, string androidSdkRoot)
		{
			Logger.Info ("Installing Android SDK Platform Tools component");
			bool fail = false;
			Exception installException = null;

			try {
				if (!DoInstall (archivePath, androidSdkRoot, PLATFORM_TOOLS_COMPONENT_NAME)) {
					Logger.Error ("Android SDK Platform Tools component failed to install.");
					fail = true;
				} else
					UpdateSourceProperties (androidSdkRoot);
			} catch (Exception ex) {
				Logger.Exception ("Failed to install Android SDK Platform Tools component", ex);
				fail = true;
				installException = ex;
			}

			if (fail)
				throw new InvalidOperationException (Properties.Resources.ComponentInstallationFailed, installException);
		}

		/// <summary>
		/// A missing SDK root or an unreadable revision returns true without marking the component
		/// present. Otherwise it is present, and an update is needed only when the offered Revision
		/// parses higher than the installed one.
		/// </summary>
		protected override bool Detect (string androidSdkRoot)
		{
			if (String.IsNullOrEmpty (androidSdkRoot))
				return true;

			JavaProperties props = AndroidUtilities.ReadAndroidProperties (IOPath.Combine (androidSdkRoot, PLATFORM_TOOLS_COMPONENT_NAME, "source.properties"));
			string rev;
			Version installedVersion;
			if (!AndroidExtensions.GetPkgRevision (props, out rev, out installedVersion, Name))
				return true;

			Present = true;
			return SetNeedsUpdateForDetect (AndroidExtensions.TryParseAsAndroidVersion (Revision, true) > installedVersion);
		}

		/// <summary>
		/// Writes only generic package keys, with OS and Arch upper-cased, and saves them under the
		/// platform tools folder of the given root.
		/// </summary>
		protected override void UpdateSourceProperties (string androidSdkRoot)
		{
			JavaProperties props = new JavaProperties ();

			// Required
			props.SetProperty ("Pkg.Desc", Description);
			props.SetProperty ("Archive.Os", OS.ToUpperInvariant ());
			props.SetProperty ("Archive.Arch", Arch.ToUpperInvariant ());
			props.SetProperty ("Pkg.Revision", Revision);

			// Optional
			SaveUrlInProperties (props, DescriptionUrl, "Pkg.DescUrl");
			SaveUrlInProperties (props, RepositoryUrl, "Pkg.SourceUrl");
			SaveLicenseInProperties (props);

			// Tools-specific (none)

			SaveProperties (props, androidSdkRoot, PLATFORM_TOOLS_COMPONENT_NAME);
		}
	}
}
