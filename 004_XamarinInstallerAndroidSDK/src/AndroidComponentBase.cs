/*
 * What every Android SDK component derives from. A descriptor creates the component and calls
 * Init, which copies the catalogue data and picks the archive for this host. PerformDetection
 * runs the component's Detect against an SDK folder and then checks that the component's files
 * are all on disk. DoInstall unpacks the downloaded archive into the SDK, and the Save* helpers
 * write the component's source.properties.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Kajabity.Tools.Java;

using Xamarin.Installer.Common;

namespace Xamarin.Installer.AndroidSDK
{
	public abstract class AndroidComponentBase
	{
		protected const string TOOLS_COMPONENT_NAME = "tools";
		protected const string PLATFORM_TOOLS_COMPONENT_NAME = "platform-tools";
		protected const string DOCS_COMPONENT_NAME = "docs";
		protected const string BUILD_TOOL_COMPONENT_NAME_FORMAT = "build-tools-{0}";
		protected const string SYSTEM_IMAGE_NAME_FORMAT = "sys-img-android-{0}-{1}-{2}";
		protected const string NDK_NAME_FORMAT = "android-ndk-r{0}{1}";
		protected const string ADDON_COMPONENT_NAME_FORMAT = "addon-{0}-{1}-{2}-{3}-{4}";

		internal AndroidSDKInstaller Installer { get; private set; }

		public abstract string Name { get; }
		public virtual string OS { get { return "any"; } }
		public virtual string Arch { get { return "any"; } }
		public virtual uint OSBits { get { return 0; } }
		public virtual bool IgnoreFailure { get { return false; } }

		public string Revision { get; private set; }
		public string Description { get; protected set; }
		public string DescriptionUrl { get; private set; }
		public string UsesLicense { get; private set; }
		public bool IsEssential { get; private set; }
		public bool IsPreview { get; private set; }
		public Uri RepositoryUrl { get; private set; }
		public string ArchiveUrl { get; private set; }
		public Uri FullArchiveURL { get; private set; }
		public ulong ArchiveSize { get; protected set; }

		public bool Present { get; protected set; }
		public bool NeedsUpdate { get; protected set; }
		public bool InstallationCompleted { get; internal set; }

		internal List<AndroidAddonDependencyInfo> AddonsInfo { get; set; }
		protected List<string> ExistenceCheckPaths { get; set; }

		protected AndroidComponentBase (AndroidSDKInstaller installer)
		{
			Installer = installer;
		}

		internal virtual void Init (AndroidComponentDescriptorBase descriptor, Uri repositoryUrl)
		{
			if (descriptor == null)
				throw new ArgumentNullException ("descriptor");

			RepositoryUrl = repositoryUrl;
			Revision = descriptor.Revision;
			Description = descriptor.Description;
			DescriptionUrl = descriptor.DescriptionUrl;
			UsesLicense = descriptor.UsesLicense;
			IsEssential = descriptor.IsEssential;
			IsPreview = descriptor.IsPreview;
			AddonsInfo = descriptor.AddonsInfo;

			// An archive for this exact host comes first, then one for any architecture of its OS,
			// then one for any OS.
			AndroidArchive archive = descriptor.GetArchive (OS, Arch, OSBits, true) ?? descriptor.GetArchive (OS, null, 0, true) ?? descriptor.GetArchive (null, null, 0);
			if (archive == null)
				return;

			ArchiveUrl = archive.Url;
			ArchiveSize = archive.Size;
			if (!String.IsNullOrEmpty (ArchiveUrl))
				FullArchiveURL = repositoryUrl == null ? new Uri (ArchiveUrl) : new Uri (repositoryUrl, ArchiveUrl);
		}

		internal abstract void Install (string archivePath, string androidSdkRoot);

		/// <summary>
		/// Returns true when the component has to be installed or updated in the SDK; false leaves
		/// NeedsUpdate as Detect set it.
		/// </summary>
		protected abstract bool Detect (string androidSdkRoot);

		protected abstract void UpdateSourceProperties (string androidSdkRoot);

		/// <summary>
		/// Detects the component in the SDK. A component found present but missing some of its
		/// files needs an update all the same.
		/// </summary>
		internal void PerformDetection (string androidSdkRoot)
		{
			Present = false;
			NeedsUpdate = false;
			if (Detect (androidSdkRoot))
				NeedsUpdate = true;
			if (!Present || NeedsUpdate || ExistenceCheckPaths == null || ExistenceCheckPaths.Count == 0)
				return;

			double percentPresent;
			if (!AndroidUtilities.CheckWhetherFilesExist (androidSdkRoot, Name, ExistenceCheckPaths, out percentPresent) || percentPresent < 100d)
				NeedsUpdate = true;
		}

		protected bool SetNeedsUpdateForDetect (bool needsUpdate)
		{
			NeedsUpdate = needsUpdate;
			return needsUpdate;
		}

		/// <summary>
		/// Unpacks the archive's top folder into targetBasePath/targetPaths, replacing what was
		/// there.
		/// </summary>
		protected virtual bool DoInstall (string archivePath, string targetBasePath, params string[] targetPaths)
		{
			string unpackedDir;
			return AndroidUtilities.InstallArchive (out unpackedDir, Name, archivePath, true, false, targetBasePath, targetPaths);
		}

		protected void SaveUrlInProperties (JavaProperties props, string url, string propertyName)
		{
			if (!String.IsNullOrEmpty (url))
				props.SetProperty (propertyName, url);
		}

		protected void SaveUrlInProperties (JavaProperties props, Uri url, string propertyName)
		{
			if (url != null)
				props.SetProperty (propertyName, url.ToString ());
		}

		protected void SaveLicenseInProperties (JavaProperties props)
		{
			if (String.IsNullOrEmpty (UsesLicense) || Installer == null)
				return;
			props.SetProperty ("Pkg.LicenseRef", UsesLicense);
			props.SetProperty ("Pkg.License", Installer.GetLicense (UsesLicense));
		}

		protected void SaveProperties (JavaProperties props, string basePath, params string[] paths)
		{
			var parts = new List<string> { basePath };
			parts.AddRange (paths);
			string dir = Path.Combine (parts.ToArray ());
			Directory.CreateDirectory (dir);
			using (FileStream fs = File.Create (Path.Combine (dir, "source.properties")))
				props.Store (fs);
		}
	}
}
