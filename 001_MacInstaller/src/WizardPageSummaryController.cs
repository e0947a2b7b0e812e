/*
 * Runs the final page of the wizard. When the nib loads, it shows or hides a reminder about the
 * missing developer tool and opens the welcome page unless InstallationState reports a failure.
 * Activation marks all steps completed, Continue ends the application, and quit is enabled when
 * the page joins its owner. A button launches the installed IDE on a background task and posts an
 * error when the path is missing or the launch fails.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using Foundation;
using AppKit;

using Xamarin.Installer.Common;
using Xamarin.Web.Installer;

namespace MacInstaller
{
	[Register ("WizardPageSummaryController")]
	public class WizardPageSummaryController : WizardPageBaseController
	{
		const string BULLET_TEXT = "Summary";
		static readonly string title = "Installation successful";

		public WizardPageSummaryController (IntPtr handle)
			: base (handle)
		{
			Initialize (WizardPages.Summary, BULLET_TEXT, title);
		}
		
		[Export ("initWithCoder:")]
		public WizardPageSummaryController (NSCoder coder)
			: base (coder)
		{
			Initialize (WizardPages.Summary, BULLET_TEXT, title);
		}
		
		public WizardPageSummaryController ()
			: base ("WizardPageSummary", NSBundle.MainBundle)
		{
			Initialize (WizardPages.Summary, BULLET_TEXT, title);
		}
		
		#region Outlets
		
		[Outlet]
		private NSButton LaunchMonoDevelopButton { get; set; }

		[Outlet]
		private NSTextField NoXCodeReminder { get; set; }
		#endregion
		
		#region Designer Outlets
		
		private void ReleaseDesignerOutlets ()
		{
			if (LaunchMonoDevelopButton != null) {
				LaunchMonoDevelopButton.Dispose ();
				LaunchMonoDevelopButton = null;
			}

			if (NoXCodeReminder != null) {
				NoXCodeReminder.Dispose ();
				NoXCodeReminder = null;
			}
		}
		
		#endregion

		#region Overriden methods
		
		public WizardPageSummary View {
			get {
				return (WizardPageSummary)base.View;
			}
		}

		#endregion

		#region Overriden Events

		/// <summary>
		/// Does not call the base AwakeFromNib. It runs once per nib load, so the welcome page
		/// opens when the view first loads, not on each activation.
		/// </summary>
		public override void AwakeFromNib ()
		{
			var state = InstallationState.Instance;

			if (state.XCodeIsMissing) {
				NoXCodeReminder.Hidden = false;
			} else {
				NoXCodeReminder.Hidden = true;
			}

			// Show welcome page after successful install
			if (!state.Failure) {
				state.OpenWelcomePage ();
			}
		}

		public override void Activated (bool returningFromErrorPage)
		{
			InstallationState.Instance.AllStepsCompleted = true;
		}

		public override void BeforeContinue ()
		{
			// Force quit after the installer is finished
			NSRunningApplication.CurrentApplication.Terminate ();
		}

		/// <summary>
		/// Quit is enabled as soon as the page is added to an owner; a null owner is ignored.
		/// </summary>
		public override void AddedToOwner (MainWindowController owner)
		{
			if (owner != null) {
				owner.EnableQuit ();
			}
		}
		#endregion

		#region Actions

		[Action ("LaunchMonoDevelopAction:")]
		void LaunchMonoDevelopAction (NSButton sender)
		{
			// Launch MonoDevelop
			Task.Factory.StartNew (() => {
				using (ThreadWrapper.Get ()) {
					var monoDevelopPath = InstallationState.Instance.MonoDevelopPath;
					var monoDevelopName = InstallationState.Instance.MonoDevelopName;

					if (String.IsNullOrEmpty (monoDevelopPath)) {
						Log.Error (String.Format ("{0} path not specified, cannot launch the IDE.", monoDevelopName));
						ErrorService.Instance.Post (String.Format ("{0} path not specified. Cannot launch the IDE.", monoDevelopName),
						                            ErrorLocation.Unknown,
						                            null,
						                            null);
						return;
					}

					// The IDE path names an application bundle, which is a directory, so
					// Directory.Exists is the existence check.
					if (!Directory.Exists (monoDevelopPath)) {
						Log.Error (String.Format ("{0} not found at '{1}', cannot launch the IDE.", monoDevelopName, monoDevelopPath));
						ErrorService.Instance.Post (String.Format ("{0} not found.", monoDevelopName),
						                            ErrorLocation.Unknown,
						                            null,
						                            String.Format ("{0} application bundle not found in '{1}'", monoDevelopName, monoDevelopPath));
						return;
					}
					var minimumVersion = new Version (10, 7, 0);
					int exitCode;
					// On macOS 10.7.0 or later, open gets -F, which starts the application fresh
					// without restoring its windows; older versions get only the path. Example:
					// 10.9 runs open -F path, 10.6 runs open path.
					if (Utilities.OSInformation.Version >= minimumVersion) {
						CommonUtilities.RunCommand ("/usr/bin/open", out exitCode, true, "-F", monoDevelopPath);
					} else {
						CommonUtilities.RunCommand ("/usr/bin/open", out exitCode, true, monoDevelopPath);
					}

					// Any nonzero exit code from open is reported; zero is taken as a successful
					// launch.
					if (exitCode != 0) {
						Log.Error (String.Format ("Failed to launch {0}. Exit code {1}", monoDevelopName, exitCode));
						ErrorService.Instance.Post (String.Format ("{0} failed to start.", monoDevelopName),
						                            ErrorLocation.Unknown,
						                            null,
						                            String.Format ("Exit code from /usr/bin/open was {0}", exitCode));
					}
				}
			}, InstallationState.Instance.CancellationToken, TaskCreationOptions.None, TaskScheduler.Current);
		}

		#endregion

	}
}
