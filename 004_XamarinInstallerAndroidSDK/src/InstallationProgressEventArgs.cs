/*
 * Event data carrying a progress message that only this assembly sets.
 */
using System;

namespace Xamarin.Installer.AndroidSDK
{
	public class InstallationProgressEventArgs : EventArgs
	{
		public string Message { get; internal set; }
	}
}
