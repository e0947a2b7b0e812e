/*
 * Controls the installation failure page, which is marked out of sequence and is the page chosen
 * when a run ends with InstallationState.Failure set. When it is added to its owner window it
 * enables Quit, asking it for the next page ends the application, and its button opens the
 * installation log.
 */
using System;
using AppKit;
using Foundation;
using Xamarin.Web.Installer;

namespace MacInstaller
{
	[Register ("WizardPageInstallationFailureController")]
	public class WizardPageInstallationFailureController : WizardPageBaseController
	{
		static readonly string title = "Installation failure";
		#region Constructors
		public WizardPageInstallationFailureController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public WizardPageInstallationFailureController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		public WizardPageInstallationFailureController () : base ("WizardPageInstallationFailure", NSBundle.MainBundle)
		{
			Initialize ();
		}
		#endregion

		public new WizardPageInstallationFailure View {
			get { return (WizardPageInstallationFailure) base.View; }
		}

		void Initialize ()
		{
			OutOfSequence = true;
			Initialize (WizardPages.InstallationFailure, null, title);
		}

		/// <summary>
		/// A null owner is ignored.
		/// </summary>
		public override void AddedToOwner (MainWindowController owner)
		{
			if (owner != null)
				owner.EnableQuit ();
			
		}
	
		/// <summary>
		/// Asks Cocoa to terminate the application; the value it returns names this same page.
		/// </summary>
		public override WizardPages SelectNextPage ()
		{
			NSRunningApplication.CurrentApplication.Terminate ();
			return WizardPages.InstallationFailure;
		}

		[Action ("OnOpenInstallationLogClicked:")]
		void OnOpenInstallationLogClicked (NSButton sender)
		{
			Utilities.OpenInstallationLog ();
		}
	}
}
