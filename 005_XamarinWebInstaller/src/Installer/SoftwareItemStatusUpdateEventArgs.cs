/*
 * Event data carrying the status text to show for a software item.
 */
using System;
namespace Xamarin.Web.Installer.Installer
{
	public class SoftwareItemStatusUpdateEventArgs : EventArgs
	{
		public string StatusText { get; set; }
	}
}
