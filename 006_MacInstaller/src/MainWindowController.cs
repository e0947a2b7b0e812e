/*
 * Runs a page-by-page installer wizard inside one window. Each page controller is registered once,
 * in a fixed list order that sets forward and backward navigation, and is also indexed by page
 * kind for direct jumps. Navigation first asks the active page for an explicit next or previous
 * kind, and only scans the list when the page gives none. View swaps and button changes are sent
 * to the main thread, where DoActivatePage detaches the old page, mounts the new one in the
 * placeholder's frame and notifies both. Posted installation errors appear in an error line, and
 * quit mode turns Continue into an application exit.
 */
using System;
using System.Collections.Generic;
using CoreGraphics;
using Foundation;
using AppKit;

using Xamarin.Web.Installer;

namespace MacInstaller
{
	[Register ("MainWindowController")]
	public class MainWindowController : NSWindowController
	{
		#region Member variables
		/// <summary>
		/// Lookup by page kind. A later DefinePage with the same kind replaces the entry, while the
		/// earlier controller stays in pages.
		/// </summary>
		Dictionary <WizardPages, WizardPageBaseController> kindToPage;
		/// <summary>
		/// Registration order of every page, hidden ones included. GetPageNavIndex and JumpToPage
		/// navigate over these list positions.
		/// </summary>
		List <WizardPageBaseController> pages;
		/// <summary>
		/// Page whose view is currently mounted. It is cleared while the old view is detached and
		/// set again once the new view is added.
		/// </summary>
		WizardPageBaseController activePageController;
		/// <summary>
		/// Last activated page that is not OutOfSequence. Next and Back count from its index, so
		/// visiting an out-of-sequence page leaves the position in the sequence unchanged.
		/// </summary>
		WizardPageBaseController activeSequencePageController;
		/// <summary>
		/// Set by EnableQuit and cleared by DisableQuit. While it is set, Continue terminates the
		/// application instead of navigating.
		/// </summary>
		bool quitMode;
		#endregion

		#region Constructors
		// Called when created from unmanaged code
		public MainWindowController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		[Export ("initWithCoder:")]
		public MainWindowController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		public MainWindowController () : base ("MainWindow")
		{
			Initialize ();
		}
		#endregion

		#region Initializing and releasing designer outlets
		[Outlet] NSButton ContinueButton { get; set; }

		[Outlet] NSTextField DescriptionLabel { get; set; }

		[Outlet] NSTextField ErrorLine { get; set; }

		[Outlet] NSButton GoBackButton { get; set; }

		[Outlet] NSTextField InstallerVersion { get; set; }

		[Outlet] NSButton MoreInfoButton { get; set; }

		[Outlet] NSView PagePlaceHolder { get; set; }

		[Outlet] NSTextField PageTitle { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (ContinueButton != null) {
				ContinueButton.Dispose ();
				ContinueButton = null;
			}

			if (ErrorLine != null) {
				ErrorLine.Dispose ();
				ErrorLine = null;
			}

			if (GoBackButton != null) {
				GoBackButton.Dispose ();
				GoBackButton = null;
			}

			if (InstallerVersion != null) {
				InstallerVersion.Dispose ();
				InstallerVersion = null;
			}

			if (MoreInfoButton != null) {
				MoreInfoButton.Dispose ();
				MoreInfoButton = null;
			}

			if (PagePlaceHolder != null) {
				PagePlaceHolder.Dispose ();
				PagePlaceHolder = null;
			}

			if (PageTitle != null) {
				PageTitle.Dispose ();
				PageTitle = null;
			}

			if (DescriptionLabel != null) {
				DescriptionLabel.Dispose ();
				DescriptionLabel = null;
			}
		}
		#endregion
		
		//strongly typed window accessor
		public new MainWindow Window {
			get {
				return (MainWindow)base.Window;
			}
		}

		bool NoPages {
			get {
				// True until both collections exist and each holds at least one page. Navigation
				// and page-state calls return early in that case.
				return pages == null || kindToPage == null || pages.Count == 0 || kindToPage.Count == 0;
			}
		}

		void Initialize ()
		{
			Window.Title =  Xamarin.Web.Installer.Utilities.ProductName + " Installer";
			InstallerVersion.Hidden = true;

			// Errors may be posted from any thread, so HandleErrorPosted moves the display back
			// onto the main thread.
			InstallationState.Instance.ErrorPosted += HandleErrorPosted;
			ContinueButton.BecomeFirstResponder ();
			// A carriage-return key equivalent makes the Return key press Continue.
			ContinueButton.KeyEquivalent = "\r";

			// The order of these calls is the navigation order. Pages defined with isVisible false
			// start hidden, and Next and Back skip them until EnablePage reveals them.
			DefinePage (new WizardPageEulaController(), true);
			DefinePage (new WizardPageIntroductionController(), true);
			DefinePage (new WizardPageProductSelectionController(), false, false);
			DefinePage (new WizardPageInteractionsController(), false, false);
			DefinePage (new WizardPagePrerequisitesController ());
			DefinePage (new WizardPageLicenseController (), false, false);
			DefinePage (new WizardPageInstallationController ());
			DefinePage (new WizardPageNoXCodeController (), false, false);
			DefinePage (new WizardPageSummaryController ());
			DefinePage (new WizardPageErrorController (), false, false);
			DefinePage (new WizardPageInstallationFailureController (), false, false);

			// The wizard opens on the first registered page, the EULA controller.
			ActivatePage (pages [0]);
		}

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();

			Utilities.ChangeManualInstructionsMenuState (false);
		}

		public void HideErrors ()
		{
			// BeginInvokeOnMainThread queues the change, so the caller does not wait for the
			// labels to hide.
			using (ThreadWrapper.Get ()) {
				this.BeginInvokeOnMainThread (() => {
					ErrorLine.Hidden = true;
					MoreInfoButton.Hidden = true;
				});
			}
		}

		public void ShowErrors ()
		{
			// Touches the controls directly, so it has to run on the main thread, as
			// HandleErrorPosted arranges.
			IList <ErrorContext> errors = InstallationState.Instance.PostedErrors;
			if (errors == null || errors.Count == 0) {
				ErrorLine.Hidden = true;
				MoreInfoButton.Hidden = true;
				return;
			}

			// More Info is offered for several errors. It is also offered for a single error that
			// has an exception, extra detail, or a summary wider than the label. Example: one
			// error with only a short summary that fits leaves the button hidden.
			bool showMoreInfoButton = errors.Count > 1;

			ErrorContext error = errors [0];
			ErrorLine.StringValue = error.ErrorSummary;
			if (!showMoreInfoButton) {
				if (error.Exception != null || !String.IsNullOrEmpty (error.ErrorDetail) || !IsLabelBigEnough (ErrorLine)) {
					showMoreInfoButton = true;
				}
			}
			MoreInfoButton.Hidden = !showMoreInfoButton;
			ErrorLine.Hidden = false;
			// Any error that is displayed switches Continue into quit mode.
			EnableQuit ();
		}

		void HandleErrorPosted (object sender, ErrorServiceErrorPostedEventArgs e)
		{
			using (ThreadWrapper.Get ()) {
				this.BeginInvokeOnMainThread (() => {
					ShowErrors ();
					Utilities.ShowManualInstructionsWindow (true);
				});
			}
		}

		bool IsLabelBigEnough (NSTextField label)
		{
			// Only widths are compared. A summary whose rendered width exceeds the label frame
			// counts as not fitting, whatever its height.
			CGSize size = label.Frame.Size;
			CGSize renderSize = label.GetRenderSize ();

			if (size.Width < renderSize.Width) {
				return false;
			}
			return true;
		}

		public void DisableGoBack ()
		{
			using (ThreadWrapper.Get ()) {
				// InvokeOnMainThread waits for the main thread to apply the change before
				// returning.
				this.InvokeOnMainThread (() => GoBackButton.Enabled = false);
			}
		}

		public void EnableGoBack ()
		{
			using (ThreadWrapper.Get ()) {
				this.InvokeOnMainThread (() => GoBackButton.Enabled = true);
			}
		}

		public void DisableContinue ()
		{
			using (ThreadWrapper.Get ()) {
				this.InvokeOnMainThread (() => ContinueButton.Enabled = false);
			}
		}

		public void EnableContinue ()
		{
			using (ThreadWrapper.Get ()) {
				this.InvokeOnMainThread (() => ContinueButton.Enabled = true);
			}
		}

		public void EnableQuit ()
		{
			using (ThreadWrapper.Get ()) {
				this.InvokeOnMainThread (() => {
					// The current title is saved in AlternateTitle so that DisableQuit can restore
					// it.
					ContinueButton.AlternateTitle = ContinueButton.Title;
					ContinueButton.Title = "Quit";
				});
				// The flag is set after the title change has run. Continue is then enabled so the
				// Quit button can be clicked.
				quitMode = true;
				EnableContinue ();
			}
		}

		public void DisableQuit ()
		{
			using (ThreadWrapper.Get ()) {
				this.InvokeOnMainThread (() => {
					// Falls back to the literal Continue when no title was saved.
					if (String.IsNullOrEmpty (ContinueButton.AlternateTitle)) {
						ContinueButton.Title = "Continue";
					} else {
						ContinueButton.Title = ContinueButton.AlternateTitle;
					}
				});
				quitMode = false;
			}
		}

		public bool IsPageVisible (WizardPages kind)
		{
			// Any failure is reported and the page is treated as not visible.
			try {
				WizardPageBaseController pageController = GetPage (kind);
				if (pageController == null) {
					return false;
				}

				return !pageController.IsHidden;
			} catch (Exception ex) {
				Utilities.ProcessUnhandledException (ex);
				return false;
			}
		}

		WizardPageBaseController GetPage (WizardPages kind)
		{
			WizardPageBaseController pageController;
			// Unknown kinds and null entries both map to null, which callers treat as no page.
			if (!kindToPage.TryGetValue (kind, out pageController) || pageController == null) {
				return null;
			}

			return pageController;
		}

		public void EnablePage (WizardPages kind)
		{
			SetPageState (kind, true);
		}

		public void DisablePage (WizardPages kind)
		{
			SetPageState (kind, false);
		}

		void SetPageState (WizardPages kind, bool enabled)
		{
			using (ThreadWrapper.Get ()) {
				this.InvokeOnMainThread (() => DoSetPageState (kind, enabled));
			}
		}

		void DoSetPageState (WizardPages kind, bool enabled)
		{
			try {
				if (NoPages) {
					return;
				}

				WizardPageBaseController pageController = GetPage (kind);
				// Returns when the page is missing or already in the requested state. Example:
				// EnablePage on a visible page finds IsHidden false, which differs from enabled
				// true, so nothing changes.
				if (pageController == null || pageController.IsHidden != enabled) {
					return;
				}

				// Visibility only affects the list scans. It does not change which page is active.
				pageController.IsHidden = !enabled;

				if (pageController.OutOfSequence) {
					return;
				}
			} catch (Exception ex) {
				Utilities.ProcessUnhandledException (ex);
			}
		}

		void DefinePage (WizardPageBaseController pageController, bool isCurrent = false, bool isVisible = true)
		{
			// The collections are created on the first call, so pages can be defined in any order
			// without setup.
			if (pages == null) {
				pages = new List <WizardPageBaseController> ();
			}

			if (kindToPage == null) {
				kindToPage = new Dictionary <WizardPages, WizardPageBaseController> ();
			}

			// Hidden pages stay registered, but GetPageNavIndex skips them.
			pageController.IsHidden = !isVisible;

			pages.Add (pageController);
			kindToPage [pageController.PageKind] = pageController;
		}

		public void ActivatePage (WizardPages kind)
		{
			if (NoPages) {
				return;
			}

			// An unknown kind yields null, which DoActivatePage ignores.
			ActivatePage (GetPage (kind));
		}

		void ActivatePage (WizardPageBaseController pageController)
		{
			using (ThreadWrapper.Get ()) {
				this.InvokeOnMainThread (() => DoActivatePage (pageController));
			}
		}

		void DoActivatePage (WizardPageBaseController pageController)
		{
			try {
				// A null controller does nothing. A controller without a view is reported as an
				// error before the current page is touched.
				if (pageController == null) {
					return;
				}

				WizardPageBase newView = pageController.View;
				if (newView == null) {
					throw new InvalidOperationException ("View must be present.");
				}

				// Set Button Titles to default states
				ContinueButton.Cell.Title = "Continue";

				// Introduction, Prerequisites and Summary override the default title. Every other
				// page kind keeps Continue.
				if(pageController.PageKind == WizardPages.Introduction  )
				{
					ContinueButton.Cell.Title = "Accept";
				}

				if(pageController.PageKind == WizardPages.Prerequisites) {
				
					ContinueButton.Cell.Title = "Install";
				}

				if(pageController.PageKind == WizardPages.Summary  ) {

					ContinueButton.Cell.Title = "Quit";

				}



				DescriptionLabel.Cell.Title = pageController.BulletText;

				WizardPageBase currentView = activePageController != null ? activePageController.View : null; 
				bool isFromErrorPage;

				// The previous page only counts if its view is still attached. isFromErrorPage
				// tells the new page whether the user came from the error page.
				if (currentView != null && currentView.Superview != null) {

					isFromErrorPage = activePageController.PageKind == WizardPages.ErrorPage;

					if (newView == null)
						currentView.RemoveFromSuperview ();
					else
						currentView.RemoveFromSuperviewWithoutNeedingDisplay ();

					// Teardown runs in order: view detached, then Deactivated, then
					// RemovedFromOwner, all before the new page is mounted.
					activePageController.Deactivated ();
					activePageController.RemovedFromOwner (this);
					activePageController = null;
				} else {
					isFromErrorPage = false;
				}

				if (pageController != null) {
					
					// The new view takes the placeholder's frame. The placeholder is detached
					// once, so afterwards only page views occupy that area.
					var frame = PagePlaceHolder.Frame;
					
					if (PagePlaceHolder.Superview != null)
						PagePlaceHolder.RemoveFromSuperviewWithoutNeedingDisplay ();
					
					newView.Frame = frame;
					newView.Hidden = false;
					Window.ContentView.AddSubview (newView);
					// activePageController is set before AddedToOwner and Activated, so those
					// callbacks see the new page as current.
					activePageController = pageController;
					pageController.AddedToOwner (this);

					if (!pageController.OutOfSequence) {
						activeSequencePageController = pageController;
					}
					
					pageController.Activated (isFromErrorPage);
					PageTitle.StringValue = pageController.PageTitle;
				}
			} catch (Exception ex) {
				Utilities.ProcessUnhandledException (ex, "While activating new page.");
			}
		}

		/// <summary>
		/// Activates the next page that is on-sequence in the page list.
		/// </summary>
		public void ActivateNextPage ()
		{
			try {
				if (NoPages) {
					return;
				}

				// The active page gets BeforeContinue and may name a specific next page.
				// WizardPages.First means no preference and falls through to the list scan.
				if (activePageController != null) {
					activePageController.BeforeContinue ();
					WizardPages next = activePageController.SelectNextPage ();
					if (next != WizardPages.First) {
						ActivatePage (next);
						return;
					}
				}

				// Example with the registration order: from Introduction at index 1, indexes 2 and
				// 3 start hidden, so the scan stops at 4, Prerequisites. FindIndex then takes the
				// first page from there on that is not OutOfSequence.
				int startIndex;
				if (!GetPageNavIndex (+1, out startIndex))
					return;

				int nextIndex = pages.FindIndex (startIndex, page => {
					if (page.OutOfSequence) {
						return false;
					}
					return true;
				});

				// FindIndex gives -1 when no page qualifies, and JumpToPage ignores that.
				JumpToPage (nextIndex);
			} catch (Exception ex) {
				Utilities.ProcessUnhandledException (ex, "While activating next page.");
			}
		}

		/// <summary>
		/// Activates the previous page that is on-sequence relative to the current base page.
		/// </summary>
		public void ActivatePreviousPage ()
		{
			try {
				if (NoPages) {
					return;
				}

				if (activePageController != null) {
					// Mirrors the forward path: BeforeGoBack runs first, and an explicit previous
					// kind wins.
					activePageController.BeforeGoBack ();
					WizardPages previous = activePageController.SelectPreviousPage ();
					if (previous != WizardPages.First) {
						ActivatePage (previous);
						return;
					}
				}

				int endIndex;
				if (!GetPageNavIndex (-1, out endIndex))
					return;
					
				// The predicate counts its own calls from index 0 and answers true at position
				// endIndex. So prevIndex equals endIndex, the nearest visible page before the
				// current sequence page.
				int curIndex = 0;
				int prevIndex = pages.FindIndex (curIndex, delegate (WizardPageBaseController page) {
					if (curIndex > endIndex) {
						return false;
					}

					if (curIndex == endIndex) {
						return true;
					}

					curIndex++;
					return false;
				});

				JumpToPage (prevIndex);
			} catch (Exception ex) {
				Utilities.ProcessUnhandledException (ex, "While activating previous page.");
			}
		}

		public void ActivateErrorPage (bool terminateApplication = false)
		{
			var ctx = new ErrorContext {
					ErrorSummary = "Some errors have occurred.",
					TerminateApplication = terminateApplication
				};

			// The context is stored in the shared state before activation, and the current page is
			// recorded as ReturnToPage. With no active page, ReturnToPage is left unset.
			InstallationState.Instance.ErrorContext = ctx;
			if (activePageController != null)
				ctx.ReturnToPage = activePageController.PageKind;

			ActivatePage (WizardPages.ErrorPage);
		}

		bool GetPageNavIndex (int direction, out int startIndex)
		{
			// With no sequence page the scan starts at 0 plus direction, so forward begins at
			// index 1 and backward fails at once. A sequence page missing from the list throws.
			if (activeSequencePageController == null) {
				startIndex = 0;
			} else {
				startIndex = pages.IndexOf (activeSequencePageController);
				if (startIndex < 0) {
					throw new InvalidOperationException ("Internal error.");
				}
			}

			startIndex += direction;

			// Steps past hidden or null entries. It returns false when it runs off either end, so
			// Next on the last visible page, or Back on the first, does nothing.
			while (startIndex >= 0 && startIndex < pages.Count) {
				var page = pages [startIndex];
				if (page != null && !page.IsHidden)
					return true;
				startIndex += direction;
			}

			return false;
		}

		void JumpToPage (int index)
		{
			// Out-of-range indexes, including -1 from FindIndex, are ignored.
			if (index < 0 || index >= pages.Count) {
				return;
			}

			WizardPageBaseController nextPage = pages [index];
			if (nextPage == null) {
				throw new InvalidOperationException ("Internal error.");
			}

			ActivatePage (nextPage);
		}
		#region Event Handlers
		[Action("OnGoBackClicked:")]
		void OnGoBackClicked (NSButton sender)
		{
			ActivatePreviousPage ();
		}
		
		[Action("OnContinueClicked:")]
		void OnContinueClicked (NSObject sender)
		{
			// Terminate is asynchronous, so quit mode returns before navigating on.
			if (quitMode) {
				NSRunningApplication.CurrentApplication.Terminate ();
				return;
			}
			ActivateNextPage ();
		}
		
		[Action("OnMoreInfoClicked:")]
		void OnMoreInfoClicked (NSButton sender)
		{
			// More Info opens the error page without requesting termination.
			ActivateErrorPage();
		}
		#endregion
	}
}
