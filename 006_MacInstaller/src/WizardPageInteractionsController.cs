/*
 * Runs the visible user interactions reported by the installation state one at a time, showing
 * each one's view in a placeholder and stepping forward or back as the wizard asks to change page.
 * Activated collects the interactions and shows the first. SelectNextPage and SelectPreviousPage
 * call InteractWithUser, which keeps the wizard on this page, by returning Unknown, while an
 * interaction is incomplete or a new one was just shown. currentInteraction is the shared cursor
 * into the list. Once the last interaction is passed, busy handlers are removed, missing downloads
 * are enqueued and the next page is chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AppKit;

using Foundation;

using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;
using Xamarin.Web.Installer.Reporting;

namespace MacInstaller {
	[Register ("WizardPageInteractionsController")]
	public class WizardPageInteractionsController : WizardPageBaseController
	{
		const string BULLET_TEXT = "Configuration";
		static readonly string title = "Please configure the installation";

		/// <summary>
		/// The non-null, visible interactions gathered on each activation, or null when the state
		/// needs no interaction.
		/// </summary>
		List<IUserInteractionState> interactions;
		/// <summary>
		/// Index of the interaction on screen: -1 before the first is shown or after stepping back
		/// past it, and equal to the list's count once the user has stepped past the last one.
		/// </summary>
		int currentInteraction = -1;
		
		#region Constructors

		// Called when created from unmanaged code
		public WizardPageInteractionsController (IntPtr handle) : base (handle)
		{
			Initialize (WizardPages.Interactions, BULLET_TEXT, title);
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public WizardPageInteractionsController (NSCoder coder) : base (coder)
		{
			Initialize (WizardPages.Interactions, BULLET_TEXT, title);
		}
		
		// Call to load from the XIB/NIB file
		public WizardPageInteractionsController () : base ("WizardPageInteractions", NSBundle.MainBundle)
		{
			Initialize (WizardPages.Interactions, BULLET_TEXT, title);
		}
		#endregion

		[Outlet]
		AppKit.NSView InteractionPlaceholder { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (InteractionPlaceholder != null) {
				InteractionPlaceholder.Dispose ();
				InteractionPlaceholder = null;
			}
		}

		//strongly typed view accessor
		public new WizardPageInteractions View {
			get {
				return (WizardPageInteractions)base.View;
			}
		}

		protected override void Initialize (WizardPages kind, string bulletText, string pageTitle)
		{
			base.Initialize (kind, bulletText, pageTitle);
			// Cleared so that InteractWithUser treats a page that was never activated as having
			// nothing to ask.
			interactions = null;
		}

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
		}

		public override void Activated (bool returningFromErrorPage)
		{
			base.Activated (returningFromErrorPage);
			// Each activation starts over, so interactions finished earlier are walked again from
			// the first.
			interactions = null;
			currentInteraction = -1;

			var state = InstallationState.Instance;
			if (!state.UserInteractionNeeded)
				return;
			
			interactions = new List <IUserInteractionState> ();
			foreach (var interaction in state.UserInteractions) {
				if (interaction == null || !interaction.IsVisible ())
					continue;

				// Busy events toggle Continue so the user cannot leave while an interaction is
				// working; they are unsubscribed in SelectNextPage, and first here so that a page
				// left another way and activated again subscribes once.
				interaction.BusyStart -= InteractionBusyStart;
				interaction.BusyStop -= InteractionBusyStop;
				interaction.BusyStart += InteractionBusyStart;
				interaction.BusyStop += InteractionBusyStop;

				interactions.Add (interaction);
			}
			// Runs before the list is checked, so Back is disabled even when no visible
			// interaction remains, since currentInteraction is -1 here.
			ToggleNavButtons ();

			if (interactions.Count == 0)
				return;

			// The UI provider is required only once at least one interaction is to be shown; with
			// none, the method has already returned.
			if (Platform.GetInteractionUI == null)
				throw new InvalidOperationException ("Interaction required but no interaction UI provider found");

			// With currentInteraction at -1, a forward step sets it to 0 and shows the first
			// interaction that qualifies.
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

		public override WizardPages SelectNextPage ()
		{
			var state = InstallationState.Instance;

			// False means an interaction is still incomplete or was just shown, and Unknown keeps
			// the wizard on this page.
			if (!InteractWithUser (1))
				return WizardPages.Unknown;

			if (interactions != null) {
				foreach (var interaction in interactions) {
					if (interaction == null)
						continue;
					interaction.BusyStart -= InteractionBusyStart;
					interaction.BusyStop -= InteractionBusyStop;
				}
			}
			
			// Stays true only if every item that needs installing already had its downloads
			// enqueued; if any item is enqueued now, the base class picks the next page instead.
			bool enqueued = true;
			foreach (var kvp in state.SoftwareItems) {
				ISoftwareItem si = kvp.Value;

				if (si == null || !si.NeedsInstall)
					continue;
				
				if (!si.DownloadsEnqueued) {
					enqueued = false;
					si.EnqueueDownloads ();
				}
			}

			if (enqueued) {
				// With downloads already queued, the Prerequisites page is skipped and the wizard
				// goes to the XCode page or straight to DownloadInstall.
				Owner.DisablePage (WizardPages.Prerequisites);
				return state.XCodeIsMissing ? WizardPages.XCode : WizardPages.DownloadInstall;
			}

			return base.SelectNextPage ();
		}

		public override WizardPages SelectPreviousPage ()
		{
			if (!InteractWithUser (-1))
				return WizardPages.Unknown;

			return base.SelectPreviousPage ();
		}

		void ActivateInteraction (IUserInteractionState state)
		{
			if (state == null || !state.IsVisible ())
				return;

			InteractionUI ui = Platform.GetInteractionUI (state);
			var controller = ui?.Control as NSViewController;
			if (controller == null || controller.View == null)
				return;

			controller.View.Frame = new CoreGraphics.CGRect (0, 0, View.Frame.Width, View.Frame.Height);
			var oldViews = InteractionPlaceholder.Subviews;
			if (oldViews != null && oldViews.Length > 0) {
				foreach (var oldView in oldViews) {
					if (oldView == null)
						continue;
					oldView.RemoveFromSuperview ();
				}
			}

			InteractionPlaceholder.AddSubview (controller.View);
		}
		
		void ToggleNavButtons ()
		{
			// Back is offered only from the second interaction onward; on the first, going back
			// would leave the page.
			bool canGoBack = currentInteraction > 0;

			if (canGoBack)
				Owner.EnableGoBack ();
			else
				Owner.DisableGoBack ();
		}

		void NotifyOwner (IUserInteractionState interaction)
		{
			if (interaction == null || interaction.Owner == null)
				return;

			interaction.Owner.UserInteractionComplete (interaction);
		}

		/// <summary>
		/// Moves the cursor by direction (1 or -1), passing over entries that are hidden or whose
		/// owner needs no interaction or is unselected, and shows the first entry left. Returns
		/// false when the page must stay, and true when nothing remains in that direction or
		/// showing the entry threw. Example: with three interactions and the middle one hidden,
		/// going forward from index 0 visits 1, passes over it and shows 2.
		/// </summary>
		bool InteractWithUser (int direction)
		{
			// A null or empty list, or a cursor already past the end, lets every page change
			// through.
			if (interactions == null || interactions.Count == 0 || currentInteraction >= interactions.Count)
				return true;
			
			ToggleNavButtons ();

			ISoftwareItem softwareItem;
			IUserInteractionState prevUserInteraction = currentInteraction >= 0 ? interactions [currentInteraction] : null;

			// An unfinished interaction blocks both Next and Back.
			if (prevUserInteraction != null && !prevUserInteraction.IsCompleted ())
				return false;

			InstallationState state = InstallationState.Instance;
			for (;;) {
				if (currentInteraction < 0) {
					// Going back before anything was shown simply leaves the page.
					if (direction < 0)
						return true;
					currentInteraction = 0;
				} else
					currentInteraction += direction;

				ToggleNavButtons ();

				if (currentInteraction < 0 || currentInteraction >= interactions.Count) {
					// Running off either end reports the interaction being left as complete to its
					// owner and lets the page change.
					NotifyOwner (prevUserInteraction);
					return true;
				}

				var interaction = interactions [currentInteraction];
				if (interaction == prevUserInteraction) {
					continue;
				}

				// The entry being left is reported complete before the cursor settles. Passed-over
				// entries also become the previous entry, so they are reported as the loop moves
				// on.
				NotifyOwner (prevUserInteraction);
				prevUserInteraction = interaction;
				if (!interaction.IsVisible ())
					continue;

				softwareItem = interaction.Owner;
				if (softwareItem == null || !softwareItem.UserInteractionRequired || (softwareItem.IsSelectable && !softwareItem.SelectedForInstallation))
					continue;

				if (interaction.IsCompleted ())
					NotifyOwner (prevUserInteraction);

				// If showing the interaction fails, the installation is marked as errored, the
				// failure is logged and posted, and true lets the wizard move on.
				try {
					ActivateInteraction (interaction);
				} catch (Exception ex) {
					Log.Exception ("Exception during user interaction for software item {0}", ex, softwareItem.Name);
					state.Status = InstallationStatus.Error;
					Xamarin.Web.Installer.Utilities.LogStatus (InstallationStatus.Error, InstallationFailureCause.Unknown, null, true);
					ErrorService.Instance.Post (string.Format ("Exception while interacting with user in software item {0}", softwareItem.Name),
						ErrorLocation.VisualStudioForMac, ex, null);
					return true;
				}
				// A new interaction is now on screen, so the page change is refused until the user
				// finishes it.
				return false;
			}
		}
	}
}
