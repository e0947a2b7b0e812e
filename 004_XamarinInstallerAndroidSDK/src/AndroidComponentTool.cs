/*
 * Represents the SDK tools package as an installable component. Init copies the minimum
 * platform-tools revision from its descriptor and picks, by host platform, three tool files whose
 * presence is checked. Install extracts the archive into the SDK root and turns any failure into
 * one exception. Detect reads the installed package's source.properties to mark it present and
 * decide whether an update is needed.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Xamarin.Installer.Common;
using Xamarin.AndroidTools;
using AndroidExtensions = Xamarin.AndroidTools.Extensions;
using Kajabity.Tools.Java;
using Xamarin.Installer.AndroidSDK.Properties;

namespace Xamarin.Installer.AndroidSDK
{
	class AndroidComponentTool : AndroidComponentBase
	{
		public override string Name {
			get { return TOOLS_COMPONENT_NAME; }
		}

		public uint MinPlatformToolsRev { get; set; }

		public override string OS {
			get { return AndroidUtilities.GetPlatformOS (); }
		}

		internal AndroidComponentTool (AndroidSDKInstaller installer)
			: base (installer)
		{
		}

		/// <summary>
		/// Throws InvalidOperationException when the descriptor is not an AndroidToolDescriptor, or
		/// when the platform is not Linux, Mac or Windows.
		/// </summary>
		internal override void Init (AndroidComponentDescriptorBase descriptor, Uri repositoryUrl)
		{
			base.Init (descriptor, repositoryUrl);

			var toolDescriptor = descriptor as AndroidToolDescriptor;
			if (toolDescriptor == null)
				throw new InvalidOperationException ("Unexpected descriptor type");

			MinPlatformToolsRev = toolDescriptor.MinPlatformToolsRev;

			switch (AndroidSDKContext.Instance.Platform) {
			case AndroidSDKPlatform.Linux:
			case AndroidSDKPlatform.Mac:
				ExistenceCheckPaths = new List<string> {
					Path.Combine (TOOLS_COMPONENT_NAME, "android"),
					Path.Combine (TOOLS_COMPONENT_NAME, "mksdcard"),
					Path.Combine (TOOLS_COMPONENT_NAME, "emulator")
				};
				break;
			case AndroidSDKPlatform.Windows:
				// Windows uses .bat and .exe names, so the checked paths differ from the bare
				// names used on Linux and Mac.
				ExistenceCheckPaths = new List<string> {
					Path.Combine (TOOLS_COMPONENT_NAME, "android.bat"),
					Path.Combine (TOOLS_COMPONENT_NAME, "mksdcard.exe"),
					Path.Combine (TOOLS_COMPONENT_NAME, "emulator.exe")
				};
				break;
			default:
				throw new InvalidOperationException ("Unsupported platform");
			}
		}

		internal override void Install (string archivePath, string androidSdkRoot)
		{
			Logger.Info ("Installing Android SDK Tools");
			bool errors = false;
			Exception lastError = null;
			// A false result from DoInstall and a thrown exception both end in the same
			// InvalidOperationException. Only the thrown exception is attached as the inner
			// exception.
			try {
				if (!DoInstall (archivePath, androidSdkRoot, new[] { TOOLS_COMPONENT_NAME })) {
					Logger.Error ("Android SDK Tools component failed to install.");
					errors = true;
				} else
					UpdateSourceProperties (androidSdkRoot);
			} catch (Exception ex) {
				Logger.Exception ("Failed to install Android SDK Tools component. Exception was thrown.", ex);
				lastError = ex;
				errors = true;
			}

			if (errors) {
				throw new InvalidOperationException (Resources.ComponentInstallationFailed, lastError);
			}
		}

		protected override bool Detect (string androidSdkRoot)
		{
			// With no SDK root, or when source.properties yields no package revision, the method
			// returns true early without setting Present.
			if (String.IsNullOrEmpty (androidSdkRoot))
				return true;

			JavaProperties sourceProperties = AndroidUtilities.ReadAndroidProperties (Path.Combine (androidSdkRoot, TOOLS_COMPONENT_NAME, "source.properties"));

			string revision;
			Version installedVersion;
			if (!sourceProperties.GetPkgRevision (out revision, out installedVersion, Name))
				return true;

			Present = true;
			uint minPlatToolsRev;
			if (!sourceProperties.GetProperty ("Platform.MinPlatformToolsRev", out minPlatToolsRev))
				minPlatToolsRev = 0;

			// Revision is parsed as an Android version and compared with the installed version.
			// Only a strictly greater value counts as an update, so equal versions give false.
			return SetNeedsUpdateForDetect (AndroidExtensions.TryParseAsAndroidVersion (Revision, true) > installedVersion);
		}

		protected override void UpdateSourceProperties (string androidSdkRoot)
		{
		}
	}
}
