/*
 * Drives the final wizard page. AwakeFromNib sets the launch button's title from the IDE name in
 * InstallationState, shows the missing-Xcode reminder only when needed and opens the welcome page
 * unless the install failed. Activated marks all steps complete, and Continue on this page
 * terminates the app. The launch button starts a background task that checks the IDE path, runs
 * /usr/bin/open on it and records success in canClose. A continuation on the UI context then quits
 * the app only after a successful launch.
 */
using System;
using System.IO;
using System.Linq;
using Foundation;
using AppKit;
using Xamarin.Web.Installer;
using System.Threading.Tasks;
using System.Threading;
using Xamarin.Installer.Common;

namespace MacInstaller
{
	[Register("WizardPageSummary")]
	public class WizardPageSummary : WizardPageBase
	{
		public WizardPageSummary (IntPtr handle) : base (handle)
		{
            Initialize();
        }

        [Export("initWithCoder:")]
        public WizardPageSummary(NSCoder coder)
            : base(coder)
        {
            Initialize();
        }

        private void Initialize()
        {
            
        }
        void ReleaseDesignerOutlets()
        {
        }
    }

    [Register("WizardPageSummaryController")]
    public class WizardPageSummaryController : WizardPageBaseController
    {
        private const string BULLET_TEXT = "Summary";
        static readonly string title = "Installation successful";
		/// <summary>
		/// Set only by the launch task, after open exits with code 0. Its continuation reads it to
		/// decide whether to quit.
		/// </summary>
		bool canClose = false;

        #region Constructors

        // Called when created from unmanaged code
        public WizardPageSummaryController (IntPtr handle) : base  (handle)
		{
			Initialize(WizardPages.Summary, BULLET_TEXT, title);
		}
		
		// Called when created directly from a XIB file
		[Export("initWithCoder:")]
		public WizardPageSummaryController (NSCoder coder) : base  (coder)
		{
			Initialize(WizardPages.Summary, BULLET_TEXT, title);
		}
		// Call to load from the XIB/NIB file
		public WizardPageSummaryController () : base("WizardPageSummary", NSBundle.MainBundle)
		{
			Initialize(WizardPages.Summary, BULLET_TEXT, title);
		}
		#endregion
		//strongly typed view accessor
		public new WizardPageSummary View
		{
			get
			{
				return (WizardPageSummary)base.View;
			}
		}
		#region Views
		[Outlet]
		NSButton LaunchMonoDevelopButton { get; set;}
		[Outlet]
		NSTextField NoXCodeReminder { get; set;}
		#endregion

		void ReleaseDesignerOutlets()
		{
			if (LaunchMonoDevelopButton != null)
			{
				LaunchMonoDevelopButton.Dispose ();
				LaunchMonoDevelopButton = null;
			}
			if (NoXCodeReminder != null)
			{
				NoXCodeReminder.Dispose ();
				NoXCodeReminder = null;
			}
		}

		public override void AwakeFromNib ()
		{
            this.LaunchMonoDevelopButton.Title = string.Format ("Start {0}", 
				InstallationState.Instance.MonoDevelopName);

			var state = InstallationState.Instance;
			this.NoXCodeReminder.Hidden = !state.XCodeIsMissing;
			// This runs when the nib is loaded, not when the page is activated, so the welcome
			// page opens as soon as this controller's view is created.
			if (!state.Failure)
				state.OpenWelcomePage ();
		}

        public override void Activated(bool returningFromErrorPage)
        {
            InstallationState.Instance.AllStepsCompleted = true;
        }

        public override void BeforeContinue()
        {
            // Continue is the last action here, so it quits the installer instead of moving to
            // another page.
            NSRunningApplication.CurrentApplication.Terminate();
        }

        public override void AddedToOwner (MainWindowController owner)
		{
			if (owner != null)
				owner.EnableQuit ();
		}

		[Action ("LaunchMonoDevelopAction:")]
		void LaunchMonoDevelopAction (NSButton sender)
		{
			// Started from the button action outside any task, TaskScheduler.Current is the
			// default scheduler, so the checks and the launch run off the UI thread. The shared
			// CancellationToken can cancel the task before it starts.
			Task.Factory.StartNew (() =>
			{
				using (ThreadWrapper.Get ())
				{
					const string FILE_LAUNCHER = "/usr/bin/open";
					string monoDevelopDirectory = InstallationState.Instance.MonoDevelopPath;
					string prodName = InstallationState.Instance.MonoDevelopName;
					// An empty path or a missing bundle directory logs the problem, posts an error
					// and returns. canClose stays false, so the app stays open.
					if (string.IsNullOrEmpty (monoDevelopDirectory))
					{
						Log.Error (string.Format("{0} path not specified, cannot launch the IDE.", prodName));
						ErrorService.Instance.Post (string.Format("{0} path not specified. Cannot launch the IDE.", prodName));
						return;
					}
					if (!Directory.Exists (monoDevelopDirectory))
					{
						Log.Error (string.Format("{0} not found at '{1}', cannot launch the IDE.", prodName,monoDevelopDirectory));
						ErrorService.Instance.Post (string.Format ("{0} not found.", prodName), 
							description: string.Format ("{0} application bundle not found in '{1}'", 
								prodName, monoDevelopDirectory));
						return;
					}
					int commandExit;
					var minimumVersion = new Version (10, 7, 0);
					// On 10.7 or later, open gets -F so the IDE launches fresh, without restoring
					// windows from its last session.
					if (Utilities.OSInformation.Version >= minimumVersion)
					{
						CommonUtilities.RunCommand(FILE_LAUNCHER, out commandExit, true, 
							                           new[] { "-F", monoDevelopDirectory });
					}
					else
					{
						CommonUtilities.RunCommand(FILE_LAUNCHER, out commandExit, true,
							                          new[] { monoDevelopDirectory });
					}
					// Any nonzero exit code from open is reported with that code, and the
					// installer keeps running.
					if (commandExit != 0)
					{
                        Log.Error (string.Format ("Failed to launch {0}. Exit code {1}",
							prodName, commandExit));
						ErrorService.Instance.Post (
							title: string.Format ("{0} failed to start.", prodName), 
                            description: string.Format ("Exit code from {0} was {1}",
								FILE_LAUNCHER, commandExit));
					}
					else
					{
						canClose = true;
					}
				}
            }, 
            			InstallationState.Instance.CancellationToken, 
            			TaskCreationOptions.None, 
            			TaskScheduler.Current)
				.ContinueWith (t => 
					{
						// This runs on the UI synchronization context whether the task succeeded,
						// failed or was cancelled. Only a recorded success terminates the app.
						if (canClose)
							NSRunningApplication.CurrentApplication.Terminate ();
						//if error, it was posted on ErrorService
					}, TaskScheduler.FromCurrentSynchronizationContext ());
		}
	}
}
