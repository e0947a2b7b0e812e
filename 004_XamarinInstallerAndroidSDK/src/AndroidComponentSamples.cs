/*
 * Installs the samples for one API level into samples/android-<level> under the SDK root, decides
 * whether an installed copy needs updating, and writes its source.properties after install. Detect
 * trusts the installed API level first and falls back to the package revision. IgnoreFailure is
 * overridden to return true.
 */
using System;
using Kajabity.Tools.Java;
using Xamarin.Installer.Common;
using Xamarin.AndroidTools;
using AndroidExtensions = Xamarin.AndroidTools.Extensions;
using IOPath = System.IO.Path;

namespace Xamarin.Installer.AndroidSDK
{
	class AndroidComponentSamples : AndroidComponentBase
	{
		public override bool IgnoreFailure {
			get { return true; }
		}

		public uint ApiLevel { get; private set; }
		public string CodeName { get; private set; }
		public override string Name {
			// Built from the API level alone, e.g. 23 gives "android-23", which names the samples
			// folder.
			get { return String.Format ("android-{0}", ApiLevel); }
		}

		internal AndroidComponentSamples (AndroidSDKInstaller installer)
			: base (installer)
		{
		}

		internal override void Init (AndroidComponentDescriptorBase descriptor, Uri repositoryUrl)
		{
			base.Init (descriptor, repositoryUrl);

			var sampleDesc = descriptor as AndroidSamplesDescriptor;
			if (sampleDesc == null)
				throw new InvalidOperationException ("Unexpected descriptor type");

			ApiLevel = sampleDesc.ApiLevel;
			CodeName = sampleDesc.CodeName;
		}

		/// <summary>
		/// A false result from DoInstall and a thrown exception both end in one
		/// InvalidOperationException. Metadata is written only after success.
		/// </summary>
		internal override void Install (string archivePath, string androidSdkRoot)
		{
			Logger.Info ("Installing Android SDK Samples for API level {0} component", ApiLevel);
			bool fail = false;
			Exception installException = null;

			try {
				if (!DoInstall (archivePath, androidSdkRoot, "samples", Name)) {
					Logger.Error ("Android SDK Samples for API level {0} component failed to install.", ApiLevel);
					fail = true;
				} else
					UpdateSourceProperties (androidSdkRoot);
			} catch (Exception ex) {
				Logger.Exception ("Failed to install Android SDK Samples for API level {0} component. Exception was thrown.", ex, ApiLevel);
				fail = true;
				installException = ex;
			}

			if (fail)
				throw new InvalidOperationException (Properties.Resources.ComponentInstallationFailed, installException);
		}

		/// <summary>
		/// An installed API level above ours means no update, whatever the revision; an equal or
		/// lower one falls through to the revision comparison. A missing AndroidVersion.ApiLevel
		/// counts as 0, so for example an installed 0 against our 23 compares revisions.
		/// </summary>
		protected override bool Detect (string androidSdkRoot)
		{
			if (String.IsNullOrEmpty (androidSdkRoot))
				return true;

			JavaProperties props = AndroidUtilities.ReadAndroidProperties (IOPath.Combine (androidSdkRoot, "samples", Name, "source.properties"));
			string rev;
			Version installedVersion;
			if (!AndroidExtensions.GetPkgRevision (props, out rev, out installedVersion, Name))
				return true;

			Present = true;
			uint installedApiLevel;
			if (!props.GetProperty ("AndroidVersion.ApiLevel", out installedApiLevel))
				installedApiLevel = 0;

			if (installedApiLevel > ApiLevel)
				return SetNeedsUpdateForDetect (false);

			return SetNeedsUpdateForDetect (AndroidExtensions.TryParseAsAndroidVersion (Revision, true) > installedVersion);
		}

		/// <summary>
		/// Arch sits among the optional keys but is still upper-cased like OS. The file goes into
		/// the same samples folder that Detect reads.
		/// </summary>
		protected override void UpdateSourceProperties (string androidSdkRoot)
		{
			JavaProperties props = new JavaProperties ();

			// Required
			props.SetProperty ("Pkg.Desc", Description);
			props.SetProperty ("Archive.Os", OS.ToUpperInvariant ());
			props.SetProperty ("AndroidVersion.ApiLevel", ApiLevel.ToString ());
			props.SetProperty ("Pkg.Revision", Revision);

			// Optional
			props.SetProperty ("Archive.Arch", Arch.ToUpperInvariant ());
			SaveUrlInProperties (props, DescriptionUrl, "Pkg.DescUrl");
			SaveUrlInProperties (props, RepositoryUrl, "Pkg.SourceUrl");
			SaveLicenseInProperties (props);

			SaveProperties (props, androidSdkRoot, "samples", Name);
		}
	}
}
