/*
 * Describes one download by URL, id, name and description. Completion is read from the linked
 * component and is false while no component is set.
 */
using System;

namespace Xamarin.Installer.AndroidSDK
{
	public class AndroidDownloadItem
	{
		public Uri Url { get; internal set; }
		public string Id { get; internal set; }
		public string Name { get; internal set; }
		public string Description { get; internal set; }
		public bool IsComponentInstallationComplete {
			get { return Component != null ? Component.InstallationCompleted : false; }
		}

		internal AndroidComponentBase Component { get; set; }
	}
}
