/*
 * Steps the user through the interactions that software items ask for, one view at a time, before
 * the install goes on. Activated gathers the visible interactions from the shared
 * InstallationState and ties their busy events to the owner's Continue button. InteractWithUser
 * then moves an index forward or back, shows each interaction that applies in a placeholder view,
 * and holds the page until the shown one is complete. Once the index passes either end the wizard
 * may leave the page. Leaving forward queues downloads and may jump straight to the summary.
 */
using System;
using System.Collections.Generic;

using AppKit;
using Foundation;
using CoreGraphics;

using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;

namespace MacInstaller {
	[Register ("WizardPageInteractionsController")]
	public class WizardPageInteractionsController : WizardPageBaseController {
		const string BULLET_TEXT = "Configuration";
		static readonly string title = "Please configure the installation";
		/// <summary>
		/// Built only in Activated. currentInteraction is -1 before anything is shown and equals
		/// Count once the user has stepped past the last entry.
		/// </summary>
		List<IUserInteractionState> interactions;
		int currentInteraction = -1;

		public WizardPageInteractionsController (IntPtr handle) : base (handle)
		{
			Initialize (WizardPages.Interactions, BULLET_TEXT, title);
		}

		[Export ("initWithCoder:")]
		public WizardPageInteractionsController (NSCoder coder) : base (coder)
		{
			Initialize (WizardPages.Interactions, BULLET_TEXT, title);
		}

		public WizardPageInteractionsController() : base ("WizardPageInteractions", NSBundle.MainBundle)
		{
			Initialize (WizardPages.Interactions, BULLET_TEXT, title);
		}

		[Outlet]
		NSView InteractionPlaceholder { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (InteractionPlaceholder != null) {
				InteractionPlaceholder.Dispose ();
				InteractionPlaceholder = null;
			}
		}
		
		public new WizardPageInteractions View {
			get { return (WizardPageInteractions) base.View; }
		}
		
		protected override void Initialize (WizardPages kind, string bulletText, string pageTitle)
		{
			base.Initialize (kind, bulletText, pageTitle);
			interactions = null;
		}
		
		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
		}
		
		public override void Activated(bool returningFromErrorPage)
		{
			base.Activated(returningFromErrorPage);

			interactions = null;
			currentInteraction = -1;

			var state = InstallationState.Instance;
			if (!state.UserInteractionNeeded) {
				return;
			}
					
			interactions = new List<IUserInteractionState> ();
			foreach (var interaction in state.UserInteractions) {
				if (interaction == null || !interaction.IsVisible ()) {
					continue;
				}

				// Continue is disabled while an interaction reports itself busy; SelectNextPage
				// removes these handlers when the page is left forward, and they are removed first
				// here so that a page left another way and activated again subscribes once.
				interaction.BusyStart -= InteractionBusyStart;
				interaction.BusyStop -= InteractionBusyStop;
				interaction.BusyStart += InteractionBusyStart;
				interaction.BusyStop += InteractionBusyStop;

				interactions.Add (interaction);
			}
			
			ToggleNavButtons ();
			if (interactions.Count == 0) {
				return;
			}

			// ActivateInteraction calls this delegate without a null check.
			if (Platform.GetInteractionUI == null) {
				throw new InvalidOperationException ("Interaction required but no interaction UI provider found");
			}

			InteractWithUser (1);
		}

		void InteractionBusyStart (object sender, EventArgs args)
		{
			Owner.DisableContinue ();
		}

		void InteractionBusyStop (object sender, EventArgs args)
		{
			Owner.EnableContinue ();
		}

		public override WizardPages SelectNextPage()
		{
			var state = InstallationState.Instance;

			// False means an interaction is now shown or is still incomplete, so no next page is
			// chosen.
			if (!InteractWithUser (1)) {
				return WizardPages.Unknown;
			}

			if (interactions != null) {
				foreach (var interaction in interactions) {
					if (interaction == null) {
						continue;
					}

					interaction.BusyStart -= InteractionBusyStart;
					interaction.BusyStop -= InteractionBusyStop;
				}
			}

			// Stays true only if no item needed downloads queued now; in that case the
			// prerequisites page is disabled and Summary comes next.
			bool noDownloadsEnqueued = true;
			ISoftwareItem item;
			foreach (var kvp in state.SoftwareItems) {
				item = kvp.Value;
				if (item == null || !item.NeedsInstall || item.DownloadsEnqueued) {
					continue;
				}

				noDownloadsEnqueued = false;
				item.EnqueueDownloads ();
			}

			if (noDownloadsEnqueued) {
				Owner.DisablePage (WizardPages.Prerequisites);
				return WizardPages.Summary;
			}

			return base.SelectNextPage ();
		}
		
		public override WizardPages SelectPreviousPage()
		{
			if (!InteractWithUser (-1)) {
				return WizardPages.Unknown;
			}

			return base.SelectPreviousPage();
		}

		/// <summary>
		/// Replaces the placeholder's contents with the view of the NSViewController that the
		/// platform delegate builds for this state. A hidden state, or any missing part of the UI,
		/// leaves the placeholder as it was.
		/// </summary>
		void ActivateInteraction (IUserInteractionState state)
		{
			if (state == null || !state.IsVisible ()) {
				return;
			}

			var interaction = Platform.GetInteractionUI (state);
			var vc = interaction == null || interaction.Control == null ? null : interaction.Control as NSViewController;
			if (vc == null || vc.View == null) {
				return;
			}

			vc.View.Frame = new CGRect (
				0,
				0,
				View.Frame.Width,
				View.Frame.Height
			);

			var subviews = InteractionPlaceholder.Subviews;
			if (subviews != null && subviews.Length > 0) {
				foreach (var subview in subviews) {
					if (subview == null) {
						continue;
					}

					subview.RemoveFromSuperview ();
				}
			}

			InteractionPlaceholder.AddSubview (vc.View);
		}

		void ToggleNavButtons ()
		{
			bool canGoBack = currentInteraction > 0;
			if (canGoBack) {
				Owner.EnableGoBack ();
			} else {
				Owner.DisableGoBack ();
			}
		}

		void NotifyOwner (IUserInteractionState interaction)
		{
			if (interaction == null || interaction.Owner == null) {
				return;
			}

			interaction.Owner.UserInteractionComplete (interaction);
		}

		/// <summary>
		/// Returns true when the wizard may leave the page, and false when an interaction is now
		/// shown or the current one is incomplete. An entry is skipped if it is hidden, if its item
		/// does not require interaction, or if its item is selectable but unselected. Each entry
		/// left behind, whether skipped or shown, is reported complete to its owner, if it has one.
		/// Example with three entries where only index 2 applies: going forward from -1 skips 0 and
		/// 1, shows 2 and returns false. The next forward call, with 2 complete, reaches 3, reports
		/// 2 and returns true.
		/// </summary>
		bool InteractWithUser (int direction)
		{
			if (interactions == null || interactions.Count == 0) {
				return true;
			}

			// Past the end, every call lets navigation through until Activated resets the index.
			if (currentInteraction >= interactions.Count) {
				return true;
			}

			ToggleNavButtons ();

			ISoftwareItem item;
			var last = currentInteraction >= 0 ? interactions [currentInteraction] : null;
			if (last != null && !last.IsCompleted ()) {
				return false;
			}

			var state = InstallationState.Instance;
			for (;;) {
				if (currentInteraction < 0) {
					if (direction < 0) {
						return true;
					}

					currentInteraction = 0;
				} else {
					currentInteraction += direction;
				}

				ToggleNavButtons ();
			
				if (currentInteraction < 0 || currentInteraction >= interactions.Count) {
					NotifyOwner (last);
					return true;
				}

				if (interactions [currentInteraction] != last) {
					NotifyOwner (last);
					last = interactions [currentInteraction];

					if (!last.IsVisible ()) {
						continue;
					}

					item = last.Owner;
					if (item == null || !item.UserInteractionRequired || item.IsSelectable && !item.SelectedForInstallation) {
						continue;
					}

					if (last.IsCompleted ()) {
						NotifyOwner (last);
					}

					// On failure the installation is marked failed and an error is posted.
					// Returning true lets the wizard move on rather than wait on a view that was
					// never shown.
					try {
						ActivateInteraction (last);
					} catch (Exception ex) {
						Log.Exception ("Exception during user interaction for software item {0}", ex, item.Name);
						state.Status = Xamarin.Web.Installer.Reporting.InstallationStatus.Failed;
						Utilities.LogStatus (Xamarin.Web.Installer.Reporting.InstallationStatus.Failed);
						ErrorService.Instance.Post (String.Format ("Exception while interacting with user in software item {0}", item.Name), ErrorLocation.Unknown, ex);
						return true;
					}

					return false;
				}
			}
		}

	}
}
