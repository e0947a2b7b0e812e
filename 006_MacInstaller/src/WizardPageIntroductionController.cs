/*
 * Drives the wizard's first page. While the task manager's initial task runs, it shows a spinner
 * and the task's progress messages, with Back and Continue disabled. A background task waits for
 * that initial task, and its continuation passes control to DetectionComplete on the main thread.
 * DetectionComplete reads the detected state, enables or disables later pages and opens the next
 * one. Deactivated stops the spinner and removes the progress handler that Activated added, so the
 * two calls must come in pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using AppKit;
using Foundation;

using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;

namespace MacInstaller {
	[Register ("WizardPageIntroductionController")]
	public class WizardPageIntroductionController : WizardPageBaseController
	{
		static readonly string title = string.Format ("Preparing to install {0}…", "Visual Studio for Mac Preview");
		const string BULLET_TEXT = "Introduction";
		/// <summary>
		/// Kept so that Deactivated can unsubscribe the same delegate that Activated added to the
		/// task manager.
		/// </summary>
		Action<string> initialTaskProgress;
		
		#region Constructors

		// Called when created from unmanaged code
		public WizardPageIntroductionController (IntPtr handle) : base (handle)
		{
			Initialize (WizardPages.Introduction, BULLET_TEXT, title);
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public WizardPageIntroductionController (NSCoder coder) : base (coder)
		{
			Initialize (WizardPages.Introduction, BULLET_TEXT, title);
		}
		
		// Call to load from the XIB/NIB file
		public WizardPageIntroductionController () : base ("WizardPageIntroduction", NSBundle.MainBundle)
		{
			Initialize (WizardPages.Introduction, BULLET_TEXT, title);
		}
		#endregion

		[Outlet]
		AppKit.NSTextField InitialTaskStatusLabel { get; set; }

		[Outlet]
		AppKit.NSProgressIndicator Spinner { get; set; }

		void ReleaseDesignerOutlets ()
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

		//strongly typed view accessor
		public new WizardPageIntroduction View {
			get {
				return (WizardPageIntroduction)base.View;
			}
		}

		protected override void Initialize (WizardPages kind, string bulletText, string pageTitle)
		{
			base.Initialize (kind, bulletText, pageTitle);
		}

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
		}

		public override async void Activated (bool returningFromErrorPage)
		{
			// Without an owner no buttons or pages can be driven, so nothing starts.
			if (Owner == null)
				return;

			Owner.DisableGoBack ();
			Owner.DisableContinue ();
			this.Spinner.StartAnimation (this);

			var tasksManager = TasksManager.Instance;
			// Progress can arrive off the main thread, so the label is only updated through
			// BeginInvokeOnMainThread. The handler is removed when the page is left.
			tasksManager.InitialTaskProgress += initialTaskProgress = (string message) => {
				using (ThreadWrapper.Get ()) {

					BeginInvokeOnMainThread(() => {
						InitialTaskStatusLabel.StringValue = message;
					});

				}
			};
			// The handler is subscribed first, so messages raised once Start runs already reach
			// the label.
			tasksManager.Start ();

			var state = InstallationState.Instance;

			// The wait blocks, so it runs on a pool thread rather than the main thread; the
			// installation's cancellation token is passed to both the wait and its continuation.
			Task.Factory.StartNew (() => {
				using (ThreadWrapper.Get ()) {

					WaitForDetection (state, tasksManager);

				}
			}, state.CancellationToken, TaskCreationOptions.PreferFairness, TaskScheduler.Default).ContinueWith ((t) => {
				using (ThreadWrapper.Get ()) {

					// A faulted or cancelled wait leaves Continue disabled, but routing to the
					// next page still happens, on the main thread since it drives the wizard.
					BeginInvokeOnMainThread (() => DetectionComplete (state, !t.IsFaulted && !t.IsCanceled));

				}
			}, state.CancellationToken, TaskContinuationOptions.PreferFairness, TaskScheduler.Current);
		}

		public override void Deactivated ()
		{
			Spinner.StopAnimation (this);
			TasksManager.Instance.InitialTaskProgress -= initialTaskProgress;
		}

		/// <summary>
		/// Blocks until the initial task ends, and returns at once when there is no task or it has
		/// already completed.
		/// </summary>
		void WaitForDetection (InstallationState state, TasksManager tasksManager)
		{
			Log.Debug ("Waiting for manifests to finish downloading.");
			Task task = tasksManager.InitialTask;

			if (task != null && !task.IsCompleted)
				tasksManager.WaitForTask (task, "Initial");
		}

		/// <summary>
		/// Order matters here. Continue is re-enabled first, then cancellation stops everything and
		/// detection failures open the error page. Only after that are the license and product
		/// selection pages switched on or off and exactly one page activated.
		/// </summary>
		async Task DetectionComplete (InstallationState state, bool canContinue)
		{
			Log.Debug ("Detection complete on the introduction page, determining the next step.");
		    Utilities.ChangeManualInstructionsMenuState (true);

            if (canContinue)
				Owner.EnableContinue ();

			if (state.CancellationTokenSource.IsCancellationRequested)
				return;

			if (state.DetectionException != null || state.Failure) {
				Owner.ActivateErrorPage (true);
				return;
			}

			if (state.UserInteractionNeeded)
				Owner.EnablePage (WizardPages.Interactions);

			List <ISoftwareItem> licenseItems = state.LicenseItems;

			bool enableLicenses = false;
			if (licenseItems != null && licenseItems.Count > 0) {
				// Licenses count only for items that will be installed, have a non-blank license
				// and have not been shown yet.
				enableLicenses = licenseItems.Count (item => item != null && item.NeedsInstall && !item.LicenseShown && !String.IsNullOrWhiteSpace (item.License)) > 0;
			}

			// A MonoDevelopSoftwareItem that needs installing always asks for product selection,
			// even when it is not selectable; other items need both NeedsInstall and IsSelectable.
			var productSelectionNeeded = state.SoftwareItems.Count (kvp => {
				var item = kvp.Value;
				if (item is MonoDevelopSoftwareItem)
					if(item.NeedsInstall)
						return true;
				if (item == null || !item.NeedsInstall || !item.IsSelectable)
					return false;
				
				return true;
			}) > 0;

			if (enableLicenses) {
				Owner.EnablePage (WizardPages.Licenses);
			}
			else {
				Owner.DisablePage (WizardPages.Licenses);
			}
			
			EnableXcodeWarningIfNeeded();
			
			var nextPage = WizardPages.Unknown;
			if (productSelectionNeeded) {
				nextPage = WizardPages.ProductSelection;

				Owner.EnablePage (WizardPages.ProductSelection);
			} else {
				Owner.DisablePage (WizardPages.ProductSelection);

				if (state.UserInteractionNeeded)
					Owner.EnablePage (WizardPages.Interactions);

				// With no selection to make, a NumberOfInstallations above zero leads to
				// Interactions or Prerequisites. At zero, the wizard goes to the XCode page when
				// it is flagged missing, otherwise to DownloadInstall.
				if (state.NumberOfInstallations > 0)
					nextPage = state.UserInteractionNeeded ? WizardPages.Interactions : WizardPages.Prerequisites;
				else
					nextPage =  state.XCodeIsMissing ? WizardPages.XCode : WizardPages.DownloadInstall;
			}

			if (nextPage == WizardPages.Unknown)
				throw new InstallException ("Internal error: unable to determine page to transition to");

			Owner.ActivatePage (nextPage);
		}
	}
}
