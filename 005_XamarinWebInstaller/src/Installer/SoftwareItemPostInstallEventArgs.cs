/*
 * Event data wrapping a software item's post-install state, which can carry extra fields set
 * dynamically on SoftwareItemState.
 */
using System;
namespace Xamarin.Web.Installer.Installer
{
	/// <summary>
	/// Used to return state of a software item after its installation. Just
	/// a trick to allow the state to include custom fields that can be set
	/// in other implementations.
	/// </summary>
	public class SoftwareItemPostInstallEventArgs : EventArgs
	{
		public SoftwareItemState State { get; set; }
	}
}
