/*
 * Installs one emulator system image under system-images/android-<level>, supporting both a layout
 * with a tag folder and one without. Init builds both candidate paths, and Detect records which
 * one exists in detectedBasePathIndex. Install and UpdateSourceProperties both use that index, so
 * without a prior Detect the first, tagged layout is used. Detection then reads source.properties
 * in the found folder and compares the ABI and the revision.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xamarin.Installer.Common;
using Kajabity.Tools.Java;
using Xamarin.AndroidTools;
using AndroidExtensions = Xamarin.AndroidTools.Extensions;
using IOPath = System.IO.Path;

namespace Xamarin.Installer.AndroidSDK
{
	class AndroidComponentSystemImage : AndroidComponentBase
	{
		/// <summary>
		/// Candidate folders relative to the SDK root: index 0 includes TagId and index 1 omits it.
		/// </summary>
		List<string>    possibleBasePaths;
		/// <summary>
		/// Index into possibleBasePaths chosen by Detect; it starts at 0.
		/// </summary>
		int             detectedBasePathIndex;

		public AndroidSystemImageAbi Abi {
			get { return AndroidUtilities.StringToAbi (AbiString); }
		}

		public string AbiString { get; private set; }
		public string ApiLevel { get; private set; }
		public string TagId { get; private set; }
		public string TagDisplay { get; private set; }

		public override string Name {
			get { return String.Format (SYSTEM_IMAGE_NAME_FORMAT, ApiLevel, AbiString, AndroidSystemImageDescriptor.FormatAddonVendors (AddonsInfo)); }
		}

		internal AndroidComponentSystemImage (AndroidSDKInstaller installer)
			: base (installer)
		{
		}

		internal override void Init (AndroidComponentDescriptorBase descriptor, Uri repositoryUrl)
		{
			base.Init (descriptor, repositoryUrl);
			var sid = descriptor as AndroidSystemImageDescriptor;
			if (sid == null)
				throw new InvalidOperationException ("Unexpected descriptor type");

			ApiLevel = sid.ApiLevel;
			AbiString = sid.Abi;
			// A missing tag id becomes "default", so the tagged path always has a middle folder,
			// e.g. system-images/android-23/default/x86.
			TagId = sid.TagId ?? "default";
			TagDisplay = sid.TagDisplay;
			AddonsInfo = sid.AddonsInfo;

			possibleBasePaths = new List <string> {
				// Typical system-image stored in a folder containing the tag
				IOPath.Combine ("system-images",
					"android-" + ApiLevel,
					TagId,
					AbiString),

				// New system image format, without "tag" top-level directory
				IOPath.Combine ("system-images",
					"android-" + ApiLevel,
					AbiString)
			};
		}

		internal override void Install (string archivePath, string androidSdkRoot)
		{
			Logger.Info ("Installing Android SDK Platform API level {0}, ABI {1}, tag {2} system image.", ApiLevel, AbiString, TagId);
			bool fail = false;
			Exception installException = null;

			try {
				// The archive is unpacked straight into the chosen candidate folder, with no extra
				// sub-path.
				if (!DoInstall (archivePath, IOPath.Combine (androidSdkRoot, possibleBasePaths [detectedBasePathIndex]))) {
					Logger.Error ("Android SDK Platform API level {0}, ABI {1}, tag {2} system image.", ApiLevel, AbiString, TagId);
					fail = true;
				} else
					UpdateSourceProperties (androidSdkRoot);
			} catch (Exception ex) {
				Logger.Exception ("Android SDK Platform API level {0}, ABI {1}, tag {2} system image failed to install.", ex, ApiLevel, AbiString, TagId);
				fail = true;
				installException = ex;
			}

			if (fail)
				throw new InvalidOperationException (Properties.Resources.ComponentInstallationFailed, installException);
		}

		protected override bool Detect (string androidSdkRoot)
		{
			Present = false;
			NeedsUpdate = true;

			if (String.IsNullOrEmpty (androidSdkRoot))
				return true;

			string detectedBasePath = null;
			// Every candidate is checked and the last existing one wins, so when both layouts
			// exist the tag-less folder is chosen.
			for (int i = 0; i < possibleBasePaths.Count; i++) {
				if (!Directory.Exists (IOPath.Combine (androidSdkRoot, possibleBasePaths [i])))
					continue;
				detectedBasePathIndex = i;
				detectedBasePath = possibleBasePaths [i];
			}

			// When neither folder exists, false is returned with Present false and NeedsUpdate
			// true.
			if (String.IsNullOrEmpty (detectedBasePath))
				return false;

			ExistenceCheckPaths = new List<string> {
				IOPath.Combine (detectedBasePath, "kernel-qemu"),
				IOPath.Combine (detectedBasePath, "system.img"),
				IOPath.Combine (detectedBasePath, "ramdisk.img"),
				IOPath.Combine (detectedBasePath, "userdata.img")
			};

			JavaProperties props = AndroidUtilities.ReadAndroidProperties (IOPath.Combine (androidSdkRoot, detectedBasePath, "source.properties"));
			string rev;
			Version installedVersion;
			if (!AndroidExtensions.GetPkgRevision (props, out rev, out installedVersion, Name))
				return true;

			Present = true;
			string installedAbi;
			if (!props.GetProperty ("SystemImage.Abi", out installedAbi) || String.IsNullOrEmpty (installedAbi))
				return true;

			// A different ABI, compared case-insensitively, always needs an update. Only a matching
			// ABI falls through to the revision comparison.
			if (String.Compare (installedAbi, AbiString, StringComparison.OrdinalIgnoreCase) != 0)
				return SetNeedsUpdateForDetect (true);

			return SetNeedsUpdateForDetect (AndroidExtensions.TryParseAsAndroidVersion (Revision, true) > installedVersion);
		}

		/// <summary>
		/// The vendor keys are set once per add-on that has both vendor values, so with several
		/// add-ons only the last complete pair remains. Add-ons with a missing value are skipped.
		/// </summary>
		protected override void UpdateSourceProperties (string androidSdkRoot)
		{
			JavaProperties props = new JavaProperties ();

			// Required
			if (AddonsInfo?.Count > 0) {
				foreach (AndroidAddonDependencyInfo aid in AddonsInfo) {
					if (String.IsNullOrEmpty (aid?.VendorDisplay) || String.IsNullOrEmpty (aid?.VendorId))
						continue;

					props.SetProperty ("Addon.VendorDisplay", aid.VendorDisplay);
					props.SetProperty ("Addon.VendorId", aid.VendorId);
				}
			}

			props.SetProperty ("Pkg.Desc", Description);
			props.SetProperty ("AndroidVersion.ApiLevel", ApiLevel);
			props.SetProperty ("Pkg.Revision", Revision);
			props.SetProperty ("SystemImage.Abi", AbiString);

			// Optional
			if (!String.IsNullOrEmpty (TagId) && String.Compare (TagId, "default", StringComparison.OrdinalIgnoreCase) != 0) {
				if (!String.IsNullOrEmpty (TagDisplay))
					props.SetProperty ("SystemImage.TagDisplay", TagDisplay);
				props.SetProperty ("SystemImage.TagId", TagId);
			}

			// The source URL joins the archive URL's scheme and server and the directory part of
			// the archive path, which starts with "/", so the archive file name itself is dropped.
			string dirName = System.IO.Path.GetDirectoryName (FullArchiveURL.AbsolutePath);
			string url = FullArchiveURL.GetComponents (UriComponents.SchemeAndServer, UriFormat.SafeUnescaped) + dirName;
			SaveUrlInProperties (props, new Uri (url), "Pkg.SourceUrl");

			SaveLicenseInProperties (props);

			SaveProperties (props, androidSdkRoot, possibleBasePaths [detectedBasePathIndex]);
		}
	}
}
