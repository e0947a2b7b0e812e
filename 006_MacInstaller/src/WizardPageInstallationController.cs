/*
 * Runs the installation page of the wizard. On activation it builds one product row for each
 * software item that needs installing and is selected, and it starts a background run unless the
 * page is being re-entered from the error page. The worker installs pending items one at a time
 * and records results in the shared InstallationState singleton, which holds Failure, ErrorContext
 * and each item's InstallationCompleted and InstallationFailed flags. Events from the download
 * service and from each item arrive off the main thread and are posted to it before any outlet is
 * touched. When the worker ends, InstallationComplete either moves to the next page or shows the
 * retry button, which starts a new run that skips items already installed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using AppKit;
using Foundation;
using Microsoft.CSharp.RuntimeBinder;
using Xamarin.Web.Installer;

namespace MacInstaller
{
	[Register ("WizardPageInstallationController")]
	public class WizardPageInstallationController : WizardPageProductListController
	{
		#region Private fields
		private const string BULLET_TEXT = "We may ask for your Mac’s administrator password several times " +
		                                   "during the installation.";
		private static readonly string title = "Downloading and installing components…";
		/// <summary>
		/// Rebuilt on each activation, with one row controller for each item shown in Products.
		/// </summary>
		private List <ProductInfoController> productInfoControllers;
		/// <summary>
		/// Reassigned for each item in InstallationWorker and captures that item's attempt counter,
		/// so it only applies to the item being installed.
		/// </summary>
		private Func <Installer.ISoftwareItem, bool> checkRetry;
		#endregion
		
		#region Constructors
		public WizardPageInstallationController (IntPtr handle) : base (handle)
		{
			Initialize (WizardPages.Installation, BULLET_TEXT, title);
		}

		[Export ("initWithCoder:")]
		public WizardPageInstallationController (NSCoder coder) : base (coder)
		{
			Initialize (WizardPages.Installation, BULLET_TEXT, title);
		}
		
		public WizardPageInstallationController () 
			: base ("WizardPageInstallation", NSBundle.MainBundle)
		{
			Initialize (WizardPages.Installation, BULLET_TEXT, title);
		}
		#endregion

		#region Outlets
		[Outlet]
		AppKit.NSTextField CurrentAction { get; set; }

		[Outlet]
		AppKit.NSTextField DownloadProgress { get; set; }

		[Outlet]
		AppKit.NSClipView Products { get; set; }
		
		[Outlet]
		AppKit.NSProgressIndicator Progress { get; set; }

		[Outlet]
		AppKit.NSButton RetryOperations { get; set; }

		/// <summary>
		/// Disposes and clears each outlet that is set and skips any that are null.
		/// </summary>
		void ReleaseDesignerOutlets ()
		{
			if (CurrentAction != null) {
				CurrentAction.Dispose ();
				CurrentAction = null;
			}

			if (DownloadProgress != null) {
				DownloadProgress.Dispose ();
				DownloadProgress = null;
			}
		
			if (Products != null) {
				Products.Dispose ();
				Products = null;
			}
			
			if (Progress != null) {
				Progress.Dispose ();
				Progress = null;
			}

			if (RetryOperations != null) {
				RetryOperations.Dispose ();
				RetryOperations = null;
			}
		}
		#endregion
		
		public new WizardPageInstallation View {
			get { return (WizardPageInstallation) base.View; }
		}

		/// <summary>
		/// Clears the placeholder strings of the two status fields so they show nothing until a run
		/// writes text into them.
		/// </summary>
		public override void AwakeFromNib ()
		{
			var cell = CurrentAction.Cell;

			if (cell != null)
				cell.PlaceholderString = string.Empty;

			cell = DownloadProgress.Cell;
			if (cell != null)
				cell.PlaceholderString = string.Empty;
		}
		
		protected override void Initialize (WizardPages kind, string bulletText, string pageTitle)
		{
			base.Initialize (kind, bulletText, pageTitle);
			
			IImageResourceProvider prov = Utilities.ImageResourceProvider;
		}
		
		public override void Activated (bool returningFromErrorPage)
		{
			// Continue stays disabled until InstallationComplete enables it again.
			Owner.DisableContinue ();

			HideDownloadProgress ();
			InstallationState state = InstallationState.Instance;

			productInfoControllers = new List <ProductInfoController> ();
			foreach (KeyValuePair <UpdateInfo, Installer.ISoftwareItem> item in state.SoftwareItems) {
				Installer.ISoftwareItem si = item.Value;

				// Unlike the worker's filter, this one has no test for earlier success, so items
				// that already installed still get a row.
				if (si == null || !si.NeedsInstall || (si.IsSelectable && !si.SelectedForInstallation))
					continue;

				ProductInfoController productInfoController = new ProductInfoController (false, si, false) {
					IconImage = si.Icon.GetNativeImage<NSImage> ("missingimage")
				};

				productInfoControllers.Add (productInfoController);
				((dynamic) si.State).AssociatedControl = productInfoController;
			}
			ArrangeProductInfo (productInfoControllers, Products, null);
			
			// Coming back from the error page does not restart the run; the retry button is shown
			// only if the last run failed, so restarting is left to the user.
			if (returningFromErrorPage) {
				RetryOperations.Hidden = !state.Failure;
				if (Owner != null)
					Owner.HideErrors ();
			} else {
				ProcessSoftwareItems ();
			}
		}

		/// <summary>
		/// Resets the bar to 0 within the 0–100 range that DownloadProgressUpdate checks its
		/// percent against.
		/// </summary>
		void ShowDownloadProgress ()
		{
			Progress.MinValue = 0;
			Progress.MaxValue = 100;
			Progress.DoubleValue = 0;
			Progress.Hidden = false;

			DownloadProgress.StringValue = string.Empty;
			DownloadProgress.Hidden = false;
		}

		/// <summary>
		/// Sets the bar to full before it is hidden.
		/// </summary>
		void HideDownloadProgress ()
		{
			Progress.MinValue = 0;
			Progress.MaxValue = 100;
			Progress.DoubleValue = 100;
			Progress.Hidden = true;
			
			DownloadProgress.StringValue = string.Empty;
			DownloadProgress.Hidden = true;
		}
		
		/// <summary>
		/// Touches outlets directly, so it must run on the main thread; the retry button reaches it
		/// through BeginInvokeOnMainThread.
		/// </summary>
		void ProcessSoftwareItems ()
		{
			Log.Info ("Installation of software items starting.");
			InstallationState state = InstallationState.Instance;

			// Hide the retry button in case this is not the first run of the installation
			RetryOperations.Hidden = true;
			// The previous run's result is cleared before the worker starts, so a retry does not
			// begin in a failed state.
			state.Failure = false;
			state.ErrorContext = null;

			DownloadService downloadService = TasksManager.Instance.DownloadService;
			// Handlers are added on every call, including retries, and removed when the run completes.
			downloadService.ProgressUpdate += DownloadProgressUpdate;
			downloadService.DownloadStart += DownloadService_DownloadStart;
			downloadService.DownloadEnd += DownloadService_DownloadEnd;
			
			// The handlers added above only react to later events, so the bar is matched here to
			// whether a download is already under way.
			if (downloadService.InProgress)
				ShowDownloadProgress ();
			else
				HideDownloadProgress ();

			// Only logs each item's state and changes nothing; the actual skipping is done in
			// InstallationWorker.
			foreach (KeyValuePair <UpdateInfo, Installer.ISoftwareItem> item in state.SoftwareItems) {
				Installer.ISoftwareItem si = item.Value;

				if (si == null)
					continue;

				Log.Debug ("Checking software item '{0}'", si.Name);
				if (!si.NeedsInstall) {
					Log.Info ("Software item '{0}' does not need to be installed", si.Name);
					continue;
				}

				if (!si.InstallationCompleted)
					continue;

				if (si.InstallationFailed)
					Log.Error ("Component '{0}' installation was attempted and failed. Will try again.", si.Name);
				else {
					Log.Info ("Component '{0}' installation was attempted and succeeded. Skipping it this time.", si.Name);
					continue;
				}
			}
			
			// The worker runs off the main thread on the default scheduler. Its continuation runs
			// whether the worker finished or threw, and posts InstallationComplete to the main
			// thread. A token canceled before the continuation starts keeps it from running.
			Task.Factory.StartNew (() => {
				using (ThreadWrapper.Get ()) {
					Log.Debug ("Starting installation task.");
					InstallationWorker ();
				}
			}, state.CancellationToken, TaskCreationOptions.PreferFairness | TaskCreationOptions.AttachedToParent, TaskScheduler.Default)
				.ContinueWith (t => {
					using (ThreadWrapper.Get ()) {
						Log.Debug ("Starting installation complete task.");
						BeginInvokeOnMainThread (() => {
							InstallationComplete ();
						});
					}
				}, state.CancellationToken, TaskContinuationOptions.PreferFairness | TaskContinuationOptions.LongRunning, TaskScheduler.Current);
		}

		void DownloadService_DownloadEnd (object sender, DownloadServiceProgressUpdateEventArgs args)
		{
			using (ThreadWrapper.Get ()) {
				BeginInvokeOnMainThread (() => {
					HideDownloadProgress ();
				});
			}
		}

		void DownloadService_DownloadStart (object sender, DownloadServiceProgressUpdateEventArgs args)
		{
			using (ThreadWrapper.Get ()) {
				BeginInvokeOnMainThread (() => {
					ShowDownloadProgress ();
				});
			}
		}
		
		/// <summary>
		/// Formats the text on the event's thread and sets the outlets only on the main thread. The
		/// text is always updated, but the percent is applied to the bar only when it lies within
		/// the bar's 0–100 range.
		/// </summary>
		void DownloadProgressUpdate (object sender, DownloadServiceProgressUpdateEventArgs args)
		{
			using (ThreadWrapper.Get ()) {
				double percent = Utilities.CalculatePercent (args.Downloaded, args.TotalToDownload);
				
				decimal downloaded, total, urlSize, speed;
				string downloadedUnits, totalUnits, speedUnits;
				
				Utilities.FormatAmount (args.Downloaded, out downloaded, out downloadedUnits);
				Utilities.FormatAmount (args.TotalToDownload, out total, out totalUnits);
				Utilities.FormatAmount (args.UrlDownloadSize, out urlSize, out speedUnits); // Not used at the moment
				// Overwrites the speedUnits value set on the previous line, so the text shows the
				// units of the speed.
				Utilities.FormatSpeed (args.Speed, out speed, out speedUnits);

				string txt = String.Format ("{0}% – Downloaded {1}{2} of {3}{4} total, at {5}{6}",
				                            percent,
				                            downloaded, downloadedUnits,
				                            total, totalUnits,
				                            speed, speedUnits);

				BeginInvokeOnMainThread (() => {
					DownloadProgress.StringValue = txt;
					if (percent >= Progress.MinValue && percent <= Progress.MaxValue)
						Progress.DoubleValue = percent;
				});
			}
		}
		
		/// <summary>
		/// Installs each pending item with up to Utilities.RETRIES attempts and stops at the first
		/// item that ends in failure, which leaves later items for a retry.
		/// </summary>
		void InstallationWorker ()
		{
			Log.Info ("Background installation worker called.");
			int counter;
			InstallationState state = InstallationState.Instance;
			state.Failure = false;

			bool success = false;
			// Integer share: with 3 installations each item counts 33. A NumberOfInstallations of
			// 0 makes this line throw DivideByZeroException.
			int percentPerInstallation = 100 / (int) state.NumberOfInstallations;
			int percent = 0;
			string currentItemName = null;
			Log.Info ("Processing software items");
			
			foreach (KeyValuePair <UpdateInfo, Installer.ISoftwareItem> entry in state.SoftwareItems) {
				Installer.ISoftwareItem si = entry.Value;

				if (si == null)
					continue;

				// Items that already succeeded in an earlier run are skipped, so a retry only
				// redoes failed or unattempted ones; so are selectable items left unselected, as
				// the page's list leaves them out.
				if (!si.NeedsInstall || (si.IsSelectable && !si.SelectedForInstallation) || (si.InstallationCompleted && !si.InstallationFailed)) {
					Log.Info ("Skipping installation of software item '{0}'", si.Name);
					continue;
				}
				// Clears the flags left by an earlier run before this item is attempted again.
				si.InstallationCompleted = false;
				si.InstallationFailed = false;
				currentItemName = si.Name;

				// The attempt number starts at 1. It is passed to Install, checked by checkRetry
				// and used in the error message after the loop.
				counter = 1;
				List <Exception> installationExceptions = null;
				Log.Info ("Installing software item '{0}'", si.Name);

				bool retry;
				// Logs every exception raised during this item's attempts and collects it, so the
				// error posted after the loop can carry all of them.
				var logInstallationException = new Action <Exception, Installer.ISoftwareItem> ((ex, item) => {
					Utilities.LogStatus (Reporting.InstallationStatus.Failure);
					Log.Exception ("Installation of software item '{0}' failed with exception.", ex, item.Name);
					if (installationExceptions == null)
						installationExceptions = new List <Exception> ();
					installationExceptions.Add (ex);
				});

				// Allows another attempt only while counter is below RETRIES; on the last attempt
				// it marks both the item and the whole run as failed.
				checkRetry = item => {
					if (counter >= Utilities.RETRIES) {
						item.InstallationFailed = true;
						state.Failure = true;
						return false;
					}

					return true;
				};

				// Handlers are attached for each attempt and removed in finally, so the item's
				// events reach this page only while Install runs.
				while (counter <= Utilities.RETRIES) {
					si.InstallationStart += InstallationStarted;
					si.StatusUpdate += ItemStatusUpdate;
					retry = false;
							
					try {
						si.InstallationCompleted = false;
						si.InstallationFailed = false;
						success = si.Install ((uint) counter);

						// A false return marks the item failed and requests a retry in a single
						// assignment.
						if ((si.InstallationFailed = retry = !success) == true) {
							Log.Error ("Software item '{0}' not installed.", currentItemName);
						} else {
							Log.Info ("Software item '{0}' installed successfully.", currentItemName);
						}
						
						if (!success) {
							Utilities.LogStatus (Reporting.InstallationStatus.Failure);
							state.Failure = true;
						} else {
							Utilities.LogStatus (Reporting.InstallationStatus.Success);
							state.ErrorContext = null;
							state.Failure = false;
							break;
						}
					} catch (InstallException iex) {
						logInstallationException (iex, si);
						// A user cancel marks the item failed and is never retried, whatever the
						// attempt count.
						if (iex.UserCanceledOperation) {
							Log.Info ("User canceled installation of software item '{0}'. Will not retry automatically.", si.Name);
							success = false;
							retry = false;
							si.InstallationFailed = true;
							state.Failure = true;
						} else if (checkRetry (si)) {
							retry = true;
						} else {
							success = false;
						}
					} catch (Exception ex) {
						logInstallationException (ex, si);
						if (checkRetry (si))
							retry = true;
						else
							success = false;
					} finally {
						// Runs after every attempt, including a successful one left through break:
						// it marks the item attempted, detaches the handlers and clears the status
						// line.
						si.InstallationCompleted = true;
						si.InstallationStart -= InstallationStarted;
						si.StatusUpdate -= ItemStatusUpdate;
						UpdateCurrentItemStatus (String.Empty);
					}

					// A false return from Install sets retry without calling checkRetry, so the
					// attempt count is checked here too: the third attempt is the last.
					if (retry && counter < Utilities.RETRIES) {
						// For example, with RETRIES at 3, attempts 1 and 2 can move on to another
						// attempt, and the loop always ends after attempt 3.
						counter += 1;
						Log.Info ("Retrying installation (attempt #{0}, {1} to go)", counter, Utilities.RETRIES - counter);
					} else {
						break;
					}

				}

				// On failure the exceptions gathered over all attempts become one: the only
				// exception itself, an AggregateException for two or more, or null when every
				// failure was a false return.
				if (!success) {
					Utilities.LogStatus (Reporting.InstallationStatus.Failure);

					Exception aggregatedEx;
					if (installationExceptions != null && installationExceptions.Count > 0) {
						if (installationExceptions.Count == 1) {
							aggregatedEx = installationExceptions [0];
						} else {
							aggregatedEx = new AggregateException ("Some installation errors are present.",
							                                       installationExceptions.ToArray ());
						}
					} else {
						aggregatedEx = null;
					}
					
					string message;
					if (aggregatedEx != null) {
						string fmt;
						// The attempt number appears only after more than one attempt. For
						// example, failing on attempt 2 with one exception gives the args [name,
						// exception type, 2] for the format ending "(Attempt #{2})".
						bool isFirstInstallationAttempt = counter <= 1;
						List <object> args = new List <object> ();

						args.Add (si.Name);
						if (aggregatedEx is AggregateException) {
							fmt = isFirstInstallationAttempt
								? "{0} installation failed with more than one exception"
								: "{0} installation failed with more than one exception (Attempt #{1})";
						} else {
							fmt = isFirstInstallationAttempt
								? "{0} installation failed with exception '{1}'"
								: "{0} installation failed with exception '{1}' (Attempt #{2})";
							args.Add(aggregatedEx.GetType ());
						}

						if (!isFirstInstallationAttempt)
							args.Add (counter);
						
						message = String.Format (fmt, args.ToArray ());
					} else {
						// counter is passed even to the first-attempt format, which has no
						// placeholder for it; String.Format ignores the extra argument.
						message = String.Format (counter <= 1 ? "An error has occurred" : "An error has occurred (Attempt #{0})", counter);
					}
					ErrorService.Instance.Post (message, ErrorLocation.Install, aggregatedEx);
				} else {
					Utilities.LogStatus (Reporting.InstallationStatus.Success);
				}

				// Capped so the running total never goes past 100 when the shares round.
				percent += percentPerInstallation;
				if (percent > 100)
					percent = 100;

				// The first failed item ends the run, and items after it are not attempted.
				if (!success)
					break;
			}
		}

		/// <summary>
		/// Runs on the main thread after the worker ends and re-enables Continue whatever the
		/// outcome.
		/// </summary>
		void InstallationComplete ()
		{
			Log.Info ("Background installation worker completed.");
			
			Owner.EnableContinue ();
			Progress.Hidden = true;
			DownloadProgress.StringValue = string.Empty;
			DownloadProgress.Hidden = true;

			// The download handlers are removed here; a retry adds them again.
			if (TasksManager.Instance.DownloadService != null) {
				TasksManager.Instance.DownloadService.ProgressUpdate -= DownloadProgressUpdate;
				TasksManager.Instance.DownloadService.DownloadStart -= DownloadService_DownloadStart;
				TasksManager.Instance.DownloadService.DownloadEnd -= DownloadService_DownloadEnd;
			}
					
			InstallationState state = InstallationState.Instance;

			// On failure the page stays up with the retry button shown, and CurrentAction says
			// whether a download failure was recorded.
			if (state.Failure) {
				Log.Info ("Installation completed with failure");
				Utilities.LogStatus (Reporting.InstallationStatus.Failure);
				if (Progress != null)
					Progress.Hidden = true;
				
				if (RetryOperations != null)
					RetryOperations.Hidden = false;
				
				if (CurrentAction != null) {
					if (state.DownloadFailure)
						CurrentAction.StringValue = "Download failure.";
					else
						CurrentAction.StringValue = "Installation failed.";
				}
			} else {
				Log.Info ("Installation completed successfully");
				CurrentAction.StringValue = "Installation successful.";
				Utilities.LogStatus (Reporting.InstallationStatus.Success);
				// On success the wizard moves to the next page without waiting for the user to
				// press Continue.
				Owner.ActivateNextPage ();
			}
		}

		/// <summary>
		/// Does nothing; it is attached and detached on each attempt together with
		/// ItemStatusUpdate.
		/// </summary>
		void InstallationStarted (object sender, EventArgs e)
		{
		}
		
		/// <summary>
		/// Ignores null event args; otherwise it shows the item's status text in CurrentAction.
		/// </summary>
		void ItemStatusUpdate (object sender, Installer.SoftwareItemStatusUpdateEventArgs args)
		{
			if (args == null)
				return;

			UpdateCurrentItemStatus (args.StatusText);
		}

		/// <summary>
		/// May be called from the worker thread; the text itself is set on the main thread.
		/// </summary>
		void UpdateCurrentItemStatus (string statusMessage)
		{
			using (ThreadWrapper.Get ()) {
				BeginInvokeOnMainThread (() => {
					CurrentAction.StringValue = statusMessage;
				});
			}
		}
		
		/// <summary>
		/// A failed run leads to the failure page; otherwise the method returns
		/// WizardPages.Unknown.
		/// </summary>
		public override WizardPages SelectNextPage ()
		{
			InstallationState state = InstallationState.Instance;
			if (state.Failure) {
				return WizardPages.InstallationFailure;
			}
			
			return WizardPages.Unknown;
		}
		
		/// <summary>
		/// Starts a new run from the main thread, in which the worker skips items that already
		/// succeeded.
		/// </summary>
		[Action ("OnRetryOperationsClicked:")]
		void OnRetryOperationsClicked (NSButton sender)
		{
			using (ThreadWrapper.Get ()) {
				BeginInvokeOnMainThread (() => {
					ProcessSoftwareItems ();
				});
			}
		}
	}
}
