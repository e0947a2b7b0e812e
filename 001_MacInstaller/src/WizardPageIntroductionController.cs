/*
 * Shows the first wizard page, which starts the shared tasks manager and copies its progress
 * messages into a status label while a spinner runs. It then waits on a task-pool thread for the
 * manager's initial detection task to finish. When that wait ends, DetectionComplete reads the
 * shared InstallationState singleton to decide which later pages are enabled. It also picks the
 * page to move to: the error page, product selection, interactions, prerequisites or summary. Back
 * and Continue are disabled on activation, and only a wait that neither faulted nor was cancelled
 * re-enables Continue.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Foundation;
using AppKit;

using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;

namespace MacInstaller
{
	[Register ("WizardPageIntroductionController")]
	public class WizardPageIntroductionController : WizardPageBaseController
	{
		/// <summary>
		/// Built once per process from the branding's product name; every constructor passes it to
		/// Initialize as the page title.
		/// </summary>
		private static readonly string title = string.Format ("Preparing to install {0}…",
		                                                     MainClass.Branding.ProductName);
		Action<string> initialTaskProgress;

		public WizardPageIntroductionController (IntPtr handle)
			: base (handle)
		{
			Initialize (WizardPages.Introduction, BULLET_TEXT, title);
		}

		[Export ("initWithCoder:")]
		public WizardPageIntroductionController (NSCoder coder)
			: base (coder)
		{
			Initialize (WizardPages.Introduction, BULLET_TEXT, title);
		}

		public WizardPageIntroductionController ()
			: base ("WizardPageIntroduction", NSBundle.MainBundle)
		{
			Initialize (WizardPages.Introduction, BULLET_TEXT, title);
		}

		#region Outlets
		
		[Outlet]
		private NSTextField InitialTaskStatusLabel { get; set; }

		[Outlet]
		private NSProgressIndicator Spinner { get; set; }

		#endregion

		#region Designer Outlets

		/// <summary>
		/// Disposes each connected outlet and sets it to null, so a second call finds nothing left
		/// to release.
		/// </summary>
		private void ReleaseDesignerOutlets ()
		{
			if (Spinner != null) {
				Spinner.Dispose ();
				Spinner = null;
			}
			if (InitialTaskStatusLabel != null) {
				InitialTaskStatusLabel.Dispose ();
				InitialTaskStatusLabel = null;
			}
		}

		#endregion

		#region Static props

		const string BULLET_TEXT = "Introduction";

		#endregion

		#region Strongly typed property accessors

		public WizardPageIntroduction View {
			get {
				return (WizardPageIntroduction)base.View;
			}
		}

		#endregion

		#region Overriden Methods

		protected override void Initialize (WizardPages kind, string bulletText, string pageTitle)
		{
			base.Initialize (kind, bulletText, pageTitle);
		}

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
		}

		/// <summary>
		/// Does nothing until the page has an owner window controller. Otherwise the wait for
		/// detection runs as a task, so this method returns at once and the main thread stays free
		/// to animate the spinner.
		/// </summary>
		public override void Activated (bool returningFromErrorPage)
		{
			if (Owner == null)
				return;

			Owner.DisableGoBack ();
			Owner.DisableContinue ();

			// Start spinner (animate progress by indeterminate amount)
			Spinner.StartAnimation (this);

			TasksManager tasksManager = TasksManager.Instance;
			// Progress messages may arrive on any thread, so each one is passed to the main thread
			// before the label is changed. The handler is removed when the page is left.
			tasksManager.InitialTaskProgress += initialTaskProgress = (message) => {
				using (ThreadWrapper.Get ()) {
					BeginInvokeOnMainThread (() => {
						InitialTaskStatusLabel.StringValue = message;
					});
				}
			};
			tasksManager.Start ();

			InstallationState state = InstallationState.Instance;
			 
			// Start a task which starts block until the tasks inside are finished: network request, json
			// manifest deserialization, other system detection, etc.
			var waitForDetectionTask = System.Threading.Tasks.Task.Factory.StartNew (
				() => {
					using (ThreadWrapper.Get ()) {
						WaitForDetection (state, tasksManager);
					}
				},
				state.CancellationToken,
				System.Threading.Tasks.TaskCreationOptions.PreferFairness,
				System.Threading.Tasks.TaskScheduler.Default);
			 
			// Decide how to transition off this page when detection finishes
			waitForDetectionTask.ContinueWith (t => {
				using (ThreadWrapper.Get ()) {
					// Detection counts as successful only when the wait task ran to completion; a
					// faulted or cancelled task passes false and Continue stays disabled. The
					// continuation uses the same cancellation token, so it is not run if that
					// token is cancelled before it starts. The wizard is driven on the main thread.
					BeginInvokeOnMainThread (() => DetectionComplete (state, t.IsFaulted == false && t.IsCanceled == false));
				}
			}, state.CancellationToken,
				System.Threading.Tasks.TaskContinuationOptions.PreferFairness,
				System.Threading.Tasks.TaskScheduler.Current);
		}

		public override void Deactivated ()
		{
			// Stop spinner (cease infinite progress animation)
			Spinner.StopAnimation (this);
			TasksManager.Instance.InitialTaskProgress -= initialTaskProgress;
		}
		
		#endregion
		
		#region Private Methods

		/// <summary>
		/// Blocks the calling thread until the manager's initial task has finished. If there is no
		/// initial task, or it has already completed, it returns at once. The state parameter is not
		/// read here.
		/// </summary>
		private void WaitForDetection (InstallationState state, TasksManager tasksManager)
		{
			Xamarin.Web.Installer.Log.Debug ("Waiting for manifests to finish downloading.");
			var initialTask = tasksManager.InitialTask;

			// In case all of the tasks already happened to be executed we want to check if the tasks ended.
			if (initialTask != null && !initialTask.IsCompleted) {
				// wait for this task able to detect any installation currently installed 
				tasksManager.WaitForTask (initialTask, "Initial");
			}
		}
		
		/// <summary>
		/// Called from the detection task's continuation. The checks run in priority order: a
		/// requested cancellation stops here, then a detection exception or the Failure flag opens
		/// the error page. Only after that are the licence and product pages enabled or disabled
		/// and a next page chosen.
		/// </summary>
		private void DetectionComplete (InstallationState state, bool canContinue)
		{
			Log.Debug ("Detection complete on the introduction page, determining the next step.");

			// Enable menu that shows dialog with instructions in manual mode.
			AppDelegate.Instance.ChangeManualInstructionsMenuState (true);

			// Allow continuing if detection finished without fault or cancellation
			if (canContinue) {
				Owner.EnableContinue ();
			}

			// Cancelled, do not continue stepping through the wizard
			if (state.CancellationTokenSource.IsCancellationRequested)
				return;

			// Exception in the detection, or flagged failure
			if (state.DetectionException != null || state.Failure) {
				Owner.ActivateErrorPage (true);
				return;
			}

			// Allow the user to go to interactions page if user interaction is needed
			if (state.UserInteractionNeeded) {
				Owner.EnablePage (WizardPages.Interactions);
			}

			// See if any of the items need license agreements.
			List<ISoftwareItem> licenseItems = state.LicenseItems;
			bool anyLicenses = false;
			if (licenseItems != null && licenseItems.Count > 0) {
				// A licence page is needed when at least one non-null item still needs installing,
				// has not had its licence shown and has non-blank licence text.
				anyLicenses = licenseItems.Count (item => {
					// We will only show the ones which were not skipped, and those which are not marked as already shown
					if (item != null && item.NeedsInstall && !item.LicenseShown && !string.IsNullOrWhiteSpace (item.License)) {
						return true;
					}
					return false;
				}) > 0;
			}
			
			// See if we can proceed directly to product selection page
			bool anyInstalls = state.SoftwareItems.Count (kvp => {
				ISoftwareItem item = kvp.Value;
				// Monodevelop is always installable
				if (item is MonoDevelopSoftwareItem && item.NeedsInstall)
					return true;
				if (item == null || item.NeedsInstall == false || item.IsSelectable == false)
					return false;
				return true;
			}) > 0;

			// normal case - user needs to install or update something
			if (anyLicenses) {
				// We still have licenses to display
				Owner.EnablePage (WizardPages.Licenses);
			} else {
				Owner.DisablePage (WizardPages.Licenses);
			}

			// Check for Xcode and perhaps install warning page
			EnableXcodeWarningIfNeeded ();

			// Example: nothing selectable, two pending installations and no user interaction
			// needed leads to Prerequisites; with zero pending installations the page goes
			// straight to Summary.
			WizardPages nextPage = WizardPages.Unknown;
			if (anyInstalls) {
				nextPage = WizardPages.ProductSelection;
				Owner.EnablePage (WizardPages.ProductSelection);
			} else {
				Owner.DisablePage (WizardPages.ProductSelection);
				// Whether we need to show the interactions page depends on the 
				// UserInteractionNeeded property
				if (state.UserInteractionNeeded) {
					Owner.EnablePage (WizardPages.Interactions);
				}

				// Installations are pending, go to interactions or prerequisites
				if (state.NumberOfInstallations > 0) {
					nextPage = state.UserInteractionNeeded ? WizardPages.Interactions : WizardPages.Prerequisites;
				} else {
					nextPage = WizardPages.Summary;
				}
			}
			
			// Each branch above assigns a page other than Unknown, so this guard only trips if
			// that branching changes.
			if (nextPage == WizardPages.Unknown)
				throw new InstallException ("Internal error: unable to determine page to transition to");

			Owner.ActivatePage (nextPage);
		}


		#endregion
	}
}
