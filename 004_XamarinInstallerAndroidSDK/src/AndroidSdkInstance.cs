/*
 * Describes one Android SDK installation: its components, its path and version, and flags for
 * default, official, user location and selection. It also reports two byte totals for bringing the
 * installation up to date. Both totals come from the installer's walk over this instance's
 * outdated components within an installation set. Each total is cached per instance and is
 * recomputed only when refresh is true.
 */
using System;
using System.Collections.Generic;

using Xamarin.Installer.Common;

namespace Xamarin.Installer.AndroidSDK
{
	public sealed class AndroidSdkInstance
	{
		/// <summary>
		/// Cached result of GetDownloadSize. It is null until the first computation.
		/// </summary>
		ulong? downloadSize;
		/// <summary>
		/// Cached result of GetUpdateSize. It is null until the first computation.
		/// </summary>
		ulong? updateSize;

		/// <summary>
		/// The constructor is internal, so only this assembly creates instances and sets the
		/// internal properties.
		/// </summary>
		internal AndroidSdkInstance () {}

		public List<AndroidComponentBase> Components { get; internal set; }
		public bool                       IsDefault { get; internal set; }
		public bool                       IsOfficial { get; internal set; }
		public bool                       IsUserLocation { get; set; }
		public bool                       NeedsMainSDKUpdate { get; internal set; }
		public string                     Path { get; internal set; }
		public bool                       Selected { get; set; }
		public string                     VersionString { get; internal set; }
		public Version                    Version { get; internal set; }

		public ulong GetDownloadSize (AndroidSDKInstaller installer, AndroidSDKInstaller.InstallationSet installationSet, bool refresh = false)
		{
			if (installer == null)
				throw new ArgumentNullException ("installer");

			if (installationSet == null)
				throw new ArgumentNullException ("installationSet");

			if (!refresh && downloadSize.HasValue)
				return downloadSize.Value;

			// The cache is set to zero before the update check, so an instance that needs no
			// update caches 0. Later calls then return 0 without asking the installer again.
			downloadSize = 0ul;

			if (!installer.InstanceNeedsUpdate (this, installationSet))
				return 0ul;

			ulong ret = 0ul;
			// Adds the ArchiveSize of every component the installer passes in. For example,
			// outdated components of 10 and 25 bytes give 35.
			installer.ForEachOutdatedComponent (this, installationSet, (AndroidComponentBase component) => {
				ret += component.ArchiveSize;
				return false;
			});

			downloadSize = ret;
			return ret;
		}

		public ulong GetUpdateSize (AndroidSDKInstaller installer, AndroidSDKInstaller.InstallationSet installationSet, bool refresh = false)
		{
			if (installer == null)
				throw new ArgumentNullException ("installer");

			if (installationSet == null)
				throw new ArgumentNullException ("installationSet");

			if (!refresh && updateSize.HasValue)
				return updateSize.Value;

			updateSize = 0ul;

			if (!installer.InstanceNeedsUpdate (this, installationSet))
				return 0ul;

			ulong ret = 0ul;
			installer.ForEachOutdatedComponent (this, installationSet, (AndroidComponentBase component) => {
				// A component whose archive URL is empty or does not parse as a relative or
				// absolute URI adds nothing to the total.
				if (String.IsNullOrEmpty (component.ArchiveUrl))
					return false;

				Uri archiveUri;
				if (!Uri.TryCreate (component.ArchiveUrl, UriKind.RelativeOrAbsolute, out archiveUri))
					return false;

				// The size comes from the helper for FullArchiveURL, not for the ArchiveUrl
				// checked above.
				ret += CommonUtilities.Helpers.GetAndroidComponentOnDiskSize (component.FullArchiveURL);
				return false;
			});

			updateSize = ret;
			return ret;
		}
	}
}
