/*
 * A question a software item needs the user to answer before it can be installed. The UI shows it
 * while it is visible, waits until it is completed and then hands it back to its owner.
 */
using System;

namespace Xamarin.Web.Installer.Installer
{
	public interface IUserInteractionState
	{
		ISoftwareItem Owner { get; }
		int InteractionId { get; }
		bool IsCompleted ();
		bool IsVisible ();
		event EventHandler BusyStart;
		event EventHandler BusyStop;
	}
}
