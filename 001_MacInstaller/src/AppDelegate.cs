/*
 * Application delegate that drives the installer's windows and shutdown. At launch it hooks
 * unhandled exceptions, clears the completion flag, renames menu titles and records a launch
 * event. It then opens either the offline builder window or the main wizard window, depending on
 * OfflineMode, which Main sets before the run loop starts. Other code reaches the delegate through
 * the static Instance to toggle the manual-instructions menu or show that window, and both
 * requests run on the main thread. An unhandled exception shows a modal critical alert with the
 * details and then terminates the app.
 */
using System;

using AppKit;
using Foundation;
using ObjCRuntime;

using Xamarin;
using Xamarin.Web;
using Xamarin.Web.Installer;

namespace MacInstaller
{
	[Register ("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
		/// <summary>
		/// Static, so one window controller is created per process and reused; the error flag
		/// passed on the first show is kept for all later shows.
		/// </summary>
		private static ManualInstallationWindowController	manualInstallationWindowController;
		private MainWindowController						mainWindowController;
		private OfflineBuilderModeController				offlineBuilderModeController;

		public AppDelegate ()
		{
			// The runtime constructs the delegate at startup, so Instance is available to other
			// classes once the app has launched.
			Instance = this;
		}

		public static AppDelegate Instance {
			get;
			private set;
		}

		/// <summary>
		/// Read only in DidFinishLaunching, so it must be set before NSApplication.Main runs;
		/// changing it afterwards does not switch windows.
		/// </summary>
		public static bool OfflineMode {
			get;
			set;
		}

		/// <summary>
		/// Runs from WillTerminate, which comes after ApplicationShouldTerminate has already shut
		/// the installer down.
		/// </summary>
		internal Action OnTerminationAction {
			get;
			set;
		}

		/// <summary>
		/// Stays null unless the app was launched in offline mode.
		/// </summary>
		public OfflineBuilderModeController OfflineModeController {
			get {
				return offlineBuilderModeController;
			}
		}

		[Outlet]
		private NSMenuItem ViewInstructionsMenu {
			get;
			set;
		}

		#region View Life Cycle

		public override void DidFinishLaunching (NSNotification notification)
		{
			AppDomain.CurrentDomain.UnhandledException += HandleUnhandledException;
			InstallationState.Instance.AllStepsCompleted = false;

			RenameMenuEntries (String.Format ("{0} Installer", "Visual Studio for Mac Preview"), NSApplication.SharedApplication.MainMenu);
			Analytics.Event ("launchedInstaller", null);

			if (OfflineMode) {
				offlineBuilderModeController = new OfflineBuilderModeController ();
				offlineBuilderModeController.Window.MakeKeyAndOrderFront (this);
			} else {
				mainWindowController = new MainWindowController ();
				mainWindowController.Window.MakeKeyAndOrderFront (this);
			}
			// The instructions menu starts disabled and is enabled later through
			// ChangeManualInstructionsMenuState(true).
			ChangeManualInstructionsMenuState (false);
		}
		#endregion

		#region Menu Actions

		[Action ("OnOpenInstallationLog:")]
		private void OnOpenInstallationLog (NSObject sender)
		{
			Xamarin.Web.Installer.Utilities.OpenInstallationLog ();
		}

		[Action ("OnViewManualInstallationInstructions:")]
		private void OnViewManualInstallationInstructions (NSObject sender)
		{
			ShowManualInstructionsWindow (false);
		}
		#endregion

		#region Utility

		public void ChangeManualInstructionsMenuState (bool enable)
		{
			// Hops to the main thread so worker threads can call this; automatic enabling is
			// turned off first, because menu validation would otherwise override the Enabled
			// value.
			NSApplication.SharedApplication.InvokeOnMainThread (delegate {
				ViewInstructionsMenu.Menu.AutoEnablesItems = false;
				ViewInstructionsMenu.Enabled = enable;
			});
		}

		public void ShowManualInstructionsWindow (bool error)
		{
			NSApplication.SharedApplication.InvokeOnMainThread (delegate {
				// Created lazily on the first request; later requests only bring the existing
				// window forward.
				if (manualInstallationWindowController == null) {
					manualInstallationWindowController = new ManualInstallationWindowController (error);
				}

				manualInstallationWindowController.ShowWindow (this);
			});
		}

		/// <summary>
		/// Recursively walks the menu tree. In each title the project name is replaced first; only
		/// when it is absent is the fallback token replaced, so each title gets at most one kind of
		/// replacement. For example, "MacInstaller Help" becomes the given name followed by "
		/// Help".
		/// </summary>
		void RenameMenuEntries (string name, NSMenu mainMenu)
		{
			if (string.IsNullOrEmpty (name) || mainMenu == null)
				return;

			var projectName = MainClass.Branding.ProjectName;

			if (mainMenu.Title.IndexOf (projectName, StringComparison.Ordinal) >= 0)
				mainMenu.Title = mainMenu.Title.Replace (projectName, name);
			else if (mainMenu.Title.IndexOf ("MacCocoaApp", StringComparison.Ordinal) >= 0)
				mainMenu.Title = mainMenu.Title.Replace ("MacCocoaApp", name);

			foreach (var menuItem in mainMenu.ItemArray ()) {
				if (menuItem.Title.IndexOf (projectName, StringComparison.Ordinal) >= 0)
					menuItem.Title = menuItem.Title.Replace (projectName, name);
				else if (menuItem.Title.IndexOf ("MacInstaller", StringComparison.Ordinal) >= 0)
					menuItem.Title = menuItem.Title.Replace ("MacInstaller", name);

				if (!menuItem.HasSubmenu)
					continue;

				RenameMenuEntries (name, menuItem.Submenu);
			}
		}

		#endregion

		#region Unhandled Exception handling

		/// <summary>
		/// ExceptionObject is not guaranteed to be an Exception; such objects are only logged, and
		/// no dialog is shown.
		/// </summary>
		void HandleUnhandledException (object sender, UnhandledExceptionEventArgs e)
		{
			var ex = e.ExceptionObject as Exception;

			if (ex == null) {
				Log.Error ("Unhandled exception handler was passed a non-exception object.");
				return;
			}

			ProcessUnhandledException (ex);
		}

		public static void ProcessUnhandledException (Exception ex, string info = null)
		{
			var viewController = new ExceptionViewController (ex);
			var alert = new NSAlert {
				AccessoryView = viewController.View,
				AlertStyle = NSAlertStyle.Critical,
				MessageText = "Unhandled exception has been caught.",
				InformativeText = "Detailed exception information is shown below. Clicking the OK button will terminate the application.",
				ShowsHelp = false,
				ShowsSuppressionButton = false
			};

			// Blocks until OK is clicked; only then is termination requested.
			alert.RunModal ();
			NSRunningApplication.CurrentApplication.Terminate ();
		}
		#endregion

		#region Override Methods
	
		public override NSApplicationTerminateReply ApplicationShouldTerminate (NSApplication sender)
		{
			// Cleans up the installer before agreeing to quit at once.
			Utilities.ShutdownInstaller ();
			return NSApplicationTerminateReply.Now;
		}

		public override void WillTerminate (NSNotification notification)
		{
			if (OnTerminationAction != null)
				OnTerminationAction ();
		}
		#endregion

		/// <summary>
		/// Disposes the outlet and clears the reference so it is not used afterwards.
		/// </summary>
		void ReleaseDesignerOutlets ()
		{
			if (ViewInstructionsMenu != null) {
				ViewInstructionsMenu.Dispose ();
				ViewInstructionsMenu = null;
			}
		}
	}
}
