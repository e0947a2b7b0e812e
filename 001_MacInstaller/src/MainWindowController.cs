/*
 * Drives the installer's page wizard. It keeps the page controllers in a fixed navigation order
 * and in a lookup keyed by page kind. It activates one page at a time by placing that page's view
 * over the placeholder's frame. Next and Back first ask the active page where to go, and otherwise
 * step through the visible pages, counting from the last in-sequence page shown. Callers on other
 * threads reach the UI through InvokeOnMainThread inside a ThreadWrapper scope. Errors posted to
 * InstallationState show a summary line and can turn Continue into a Quit button that ends the app
 * on its next click.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;

using Foundation;
using AppKit;
using CoreGraphics;

using Xamarin.Web.Installer;

namespace MacInstaller
{
    [Register ("MainWindowController")]
    public class MainWindowController : NSWindowController
    {
        #region Computed Properties
        /// <summary>
        /// Casts the base window, so the nib's window must really be a MainWindow or every access
        /// throws InvalidCastException.
        /// </summary>
        public new MainWindow Window {
            get { return (MainWindow)base.Window; }
        }
        #endregion

        #region Private Variables
        /// <summary>
        /// Lookup used by GetPage. DefinePage overwrites on a repeated PageKind, so the last page
        /// defined for a kind wins, while both pages remain in pages.
        /// </summary>
        Dictionary<WizardPages, WizardPageBaseController> kindToPage;
        /// <summary>
        /// Definition order is navigation order: GetPageNavIndex, ActivateNextPage and
        /// ActivatePreviousPage all work on indexes into this list.
        /// </summary>
        List<WizardPageBaseController> pages;
        /// <summary>
        /// activePageController is whatever page is on screen, which may be out of sequence.
        /// activeSequencePageController is the last in-sequence page activated and is the anchor
        /// GetPageNavIndex counts from. Because of it, Next or Back from an out-of-sequence page
        /// resumes around the page the sequence left off at.
        /// </summary>
        WizardPageBaseController activePageController, activeSequencePageController;
        /// <summary>
        /// Set by EnableQuit and cleared by DisableQuit. While it is true, OnContinueClicked asks
        /// the application to terminate.
        /// </summary>
        bool quitMode;
        #endregion

        #region Constructors
        public MainWindowController (IntPtr handle) : base (handle) {
            Initialize ();
        }

        [Export ("initWithCoder:")]
        public MainWindowController (NSCoder coder) : base (coder) { 
            Initialize (); 
        }

        public MainWindowController () : base ("MainWindow") {
            Initialize();
        }
        #endregion

        #region Outlets
        [Outlet]
        NSButton ContinueButton { get; set; }

        [Outlet]
        NSTextField DescriptionLabel { get; set; }

        [Outlet]
        NSTextField ErrorLine { get; set; }

        [Outlet]
        NSButton GoBackButton { get; set; }

        [Outlet]
        NSTextField InstallerVersion { get; set; }

        [Outlet]
        NSButton MoreInfoButton { get; set; }

        [Outlet]
        NSView PagePlaceHolder { get; set; }

        [Outlet]
        NSTextField PageTitle { get; set; }

        /// <summary>
        /// Disposes each outlet and nulls it, so a second call finds nothing left to release.
        /// </summary>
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

        /// <summary>
        /// Guards navigation before any DefinePage call has created the collections, and when
        /// either collection is empty.
        /// </summary>
        bool NoPages {
            get { return pages == null || kindToPage == null || pages.Count == 0 || kindToPage.Count == 0; }
        }

        void Initialize ()
        {
            Window.Title = Utilities.ProductName + " Installer";
            Window.BackgroundColor = NSColor.White;
            InstallerVersion.Hidden	= true;
            // ErrorPosted may fire on any thread. HandleErrorPosted therefore defers the UI work
            // to the main thread.
            InstallationState.Instance.ErrorPosted += HandleErrorPosted;
            ContinueButton.BecomeFirstResponder ();
            // A key equivalent of "\r" makes the Return key press Continue.
            ContinueButton.KeyEquivalent = "\r";

            // The call order below becomes the navigation order. isVisible sets each page's
            // initial IsHidden, and hidden pages are skipped by Next and Back until EnablePage
            // reveals them.
            DefinePage (new WizardPageEulaController (), isCurrent: true, isVisible: true);
            DefinePage (new WizardPageIntroductionController (), isCurrent: true, isVisible: true);
            DefinePage (new WizardPageProductSelectionController (), isCurrent: false, isVisible: false);
            DefinePage (new WizardPageInteractionsController (), isCurrent: false, isVisible: false);
            DefinePage (new WizardPageNoXCodeController (), isCurrent: false, isVisible: false);
            DefinePage (new WizardPagePrerequisitesController (), isCurrent: false, isVisible: true);
            DefinePage (new WizardPageLicenseController (), isCurrent: false, isVisible: false);
            DefinePage (new WizardPageInstallationController (), isCurrent: false, isVisible: true);
            DefinePage (new WizardPageSummaryController (), isCurrent: false, isVisible: true);
            DefinePage (new WizardPageErrorController (), isCurrent: false, isVisible: false);
            DefinePage (new WizardPageInstallationFailureController (), isCurrent: false, isVisible: false);

            // Starts on the first page defined, the licence agreement page.
            ActivatePage (pages [0]);
        }

        public override void AwakeFromNib ()
        {
            base.AwakeFromNib ();
            AppDelegate.Instance.ChangeManualInstructionsMenuState (false);
        }

        /// <summary>
        /// Uses BeginInvokeOnMainThread, so the caller returns before the controls are actually
        /// hidden.
        /// </summary>
        public void HideErrors ()
        {
            using (ThreadWrapper.Get ()) {
                BeginInvokeOnMainThread (() => {
                    ErrorLine.Hidden = true;
                    MoreInfoButton.Hidden = true;
                });
            }
        }

        /// <summary>
        /// Touches outlets directly, so this must run on the main thread, as it does when called
        /// from HandleErrorPosted. Only the first posted error's summary is shown.
        /// </summary>
        public void ShowErrors ()
        {
            IList<ErrorContext> errs = InstallationState.Instance.PostedErrors;
            if (errs == null || errs.Count == 0) {
                ErrorLine.Hidden = true;
                MoreInfoButton.Hidden = true;
                return;
            }

            // More Info is shown for several errors, or for one error that carries an Exception,
            // has a non-empty ErrorDetail, or has a summary wider than the label. Example: a
            // single error with only a short summary that fits leaves the button hidden.
            bool showMoreInfoButton = false;
            if (errs.Count > 1) {
                showMoreInfoButton = true;
            }

            var err = errs [0];
            ErrorLine.StringValue = err.ErrorSummary;

            if (!showMoreInfoButton) {
                if (err.Exception != null || !String.IsNullOrEmpty (err.ErrorDetail) || !IsLabelBigEnough (ErrorLine))
                    showMoreInfoButton = true;
                //if there's more info than just the summary and it's enough or the label isn't big enough, show more info
            }

            MoreInfoButton.Hidden = !showMoreInfoButton;
            ErrorLine.Hidden = false;
            // Any visible error also switches Continue to Quit and enables it.
            EnableQuit ();
        }

        void HandleErrorPosted (object sender, ErrorServiceErrorPostedEventArgs e)
        {
            using (ThreadWrapper.Get ()) {
                BeginInvokeOnMainThread (() => {
                    ShowErrors ();
                    AppDelegate.Instance.ShowManualInstructionsWindow (true);
                });
            }
        }

        /// <summary>
        /// Only the width is compared; a summary that is too tall but fits in width counts as big
        /// enough.
        /// </summary>
        bool IsLabelBigEnough (NSTextField label)
        {
            CGSize actualSize = label.Frame.Size;
            CGSize expectedSize = label.GetRenderSize ();

            if (actualSize.Width < expectedSize.Width)
                return false;
            return true;
        }

        /// <summary>
        /// InvokeOnMainThread is synchronous, so this and the other Enable/Disable methods below
        /// block the calling thread until the button is updated.
        /// </summary>
        public void DisableGoBack ()
        {
            using (ThreadWrapper.Get ()) {
                InvokeOnMainThread (() => {
                    GoBackButton.Enabled = false;
                });
            }
        }

        public void EnableGoBack ()
        {
            using (ThreadWrapper.Get ()) {
                InvokeOnMainThread (() => {
                    GoBackButton.Enabled = true;
                });
            }
        }

        public void DisableContinue ()
        {
            using (ThreadWrapper.Get ()) {
                InvokeOnMainThread (() => {
                    ContinueButton.Enabled = false;
                });
            }
        }

        public void EnableContinue ()
        {
            using (ThreadWrapper.Get ()) {
                InvokeOnMainThread (() => {
                    ContinueButton.Enabled = true;
                });
            }
        }

        /// <summary>
        /// The current caption, unless it is already Quit, is saved in AlternateTitle so DisableQuit
        /// can restore it. quitMode is set only after the main-thread block has run, and then
        /// EnableContinue makes sure the Quit button can be clicked.
        /// </summary>
        public void EnableQuit ()
        {
            using (ThreadWrapper.Get ()) {
                InvokeOnMainThread (() => {
                    if (ContinueButton.Title != "Quit")
                        ContinueButton.AlternateTitle = ContinueButton.Title;
                    ContinueButton.Title = "Quit";
                });
                quitMode = true;
                EnableContinue ();
            }
        }

        /// <summary>
        /// Restores the caption saved by EnableQuit, or "Continue" when none was saved. The
        /// button's enabled state is left as it is.
        /// </summary>
        public void DisableQuit ()
        {
            using (ThreadWrapper.Get ()) {
                InvokeOnMainThread (() => {
                    if (string.IsNullOrEmpty (ContinueButton.AlternateTitle))
                        ContinueButton.Title = "Continue";
                    else
                        ContinueButton.Title = ContinueButton.AlternateTitle;
                });
                quitMode = false;
            }
        }

        /// <summary>
        /// Returns false for a kind that was never defined. It also returns false after reporting
        /// any exception, such as one raised by a lookup before the map exists.
        /// </summary>
        public bool IsPageVisible (WizardPages kind)
        {
            try {
                WizardPageBaseController pageController = GetPage (kind);

                if (pageController == null)
                    return false;

                return !pageController.IsHidden;
            } catch (Exception ex) {
                AppDelegate.ProcessUnhandledException (ex);
            }

            return false;
        }

        WizardPageBaseController GetPage (WizardPages kind)
        {
            WizardPageBaseController pageController;
            // A missing kind and a kind mapped to null both yield null, which callers treat as "no
            // such page".
            if (!kindToPage.TryGetValue (kind, out pageController) || pageController == null)
                return null;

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

        /// <summary>
        /// Runs synchronously on the main thread, so the flag is already updated when EnablePage or
        /// DisablePage returns.
        /// </summary>
        void SetPageState (WizardPages kind, bool enabled)
        {
            using (ThreadWrapper.Get ()) {
                InvokeOnMainThread (() => {
                    DoSetPageState (kind, enabled);
                });
            }
        }

        /// <summary>
        /// Only flips IsHidden. The page on screen does not change; the new visibility takes effect
        /// at the next GetPageNavIndex walk.
        /// </summary>
        void DoSetPageState (WizardPages kind, bool enabled)
        {
            try {
                if (NoPages)
                    return;
                
                WizardPageBaseController page = GetPage (kind);
                if (page == null)
                    return;
                
                // IsHidden equal to !enabled means the page is already in the requested state.
                // Example: enabled true with IsHidden false returns here.
                if (page.IsHidden != enabled)
                    return; // no change

                page.IsHidden = !enabled;
                if (page.OutOfSequence)
                    return;
            } catch (Exception ex) {
                AppDelegate.ProcessUnhandledException (ex);
            }
        }

        /// <summary>
        /// Creates the collections lazily on first use. A page appended here is reachable by index
        /// navigation and by kind.
        /// </summary>
        void DefinePage (WizardPageBaseController pageController, bool isCurrent = false, bool isVisible = true)
        {
            if (pages == null)
                pages = new List<WizardPageBaseController> ();
            if (kindToPage == null)
                kindToPage = new Dictionary<WizardPages, WizardPageBaseController> ();

            pageController.IsHidden = !isVisible;

            pages.Add (pageController);
            kindToPage [pageController.PageKind] = pageController;
        }

        /// <summary>
        /// An undefined kind gives a null controller, which DoActivatePage ignores, leaving the
        /// current page in place.
        /// </summary>
        public void ActivatePage (WizardPages kind)
        {
            if (NoPages)
                return;
            ActivatePage (GetPage (kind));
        }

        void ActivatePage (WizardPageBaseController pageController)
        {
            using (ThreadWrapper.Get ()) {
                InvokeOnMainThread (() => {
                    DoActivatePage (pageController);
                });
            }
        }

        /// <summary>
        /// Swaps pages in a fixed order. The old page is detached, then Deactivated, then
        /// RemovedFromOwner. The new page gets the placeholder's frame, is added to the window,
        /// then AddedToOwner, then Activated. Activated can therefore rely on Owner being set.
        /// Exceptions are reported, not rethrown.
        /// </summary>
        void DoActivatePage (WizardPageBaseController pageController)
        {
            try {
                if (pageController == null)
                    return;

                WizardPageBase view = pageController.View;
                if (view == null)
                    throw new InvalidOperationException ("View must be present.");

                // The caption is reset on every activation. It becomes "Install" only on the
                // prerequisites page and "Done" only on the summary page.
                ContinueButton.Cell.Title = "Continue";
                if (pageController.PageKind == WizardPages.Prerequisites)
                    ContinueButton.Cell.Title = "Install";
                else if (pageController.PageKind == WizardPages.Summary)
                    ContinueButton.Cell.Title = "Done";

                // True only when the page being replaced is the error page and its view is still
                // attached. Activated receives it so a page can tell it is being returned to after
                // an error.
                bool fromErrorPage;
                WizardPageBase activeView = activePageController != null ? activePageController.View : null;
                if (activeView != null && activeView.Superview != null) {
                    fromErrorPage = activePageController.PageKind == WizardPages.ErrorPage;
                    if (view == null)
                        activeView.RemoveFromSuperview ();
                    else
                        activeView.RemoveFromSuperviewWithoutNeedingDisplay ();
                    activePageController.Deactivated ();
                    activePageController.RemovedFromOwner (this);
                    activePageController = null;
                } else
                    fromErrorPage = false;

                if (pageController != null) {
                    // The placeholder exists only to supply the frame. It is removed from the
                    // window on the first activation, after which its Superview is null and the
                    // removal is skipped.
                    var frame = this.PagePlaceHolder.Frame;

                    if (this.PagePlaceHolder.Superview != null)
                        this.PagePlaceHolder.RemoveFromSuperviewWithoutNeedingDisplay ();
                    view.Frame = frame;
                    view.Hidden = false;
                    Window.ContentView.AddSubview (view);
                    activePageController = pageController;
                    pageController.AddedToOwner (this);
                    // Out-of-sequence pages are shown but never become the navigation anchor.
                    if (!pageController.OutOfSequence)
                        activeSequencePageController = pageController;
                    pageController.Activated (fromErrorPage);
                    PageTitle.StringValue = pageController.PageTitle;
                    DescriptionLabel.Cell.Title = pageController.BulletText;
                }
            } catch (Exception ex) {
                AppDelegate.ProcessUnhandledException (ex, "While activating new page.");
            }
        }

        /// <summary>
        /// The active page gets BeforeContinue and may pick the target via SelectNextPage. Unknown
        /// falls back to list order: the next visible page after the anchor, then the first page
        /// from that index that is not out of sequence.
        /// </summary>
        public void ActivateNextPage ()
        {
            try {
                if (NoPages)
                    return;

                if (activePageController != null) {
                    activePageController.BeforeContinue ();
                    var kind = activePageController.SelectNextPage ();
                    if (kind != WizardPages.Unknown) {
                        ActivatePage (kind);
                        return;
                    }
                }
                           
                int pageIndex;

                // Example with the initial visibility: anchored on the introduction page (index
                // 1), indexes 2 to 4 are hidden, so pageIndex becomes 5, the prerequisites page.
                if (!GetPageNavIndex (startIndex: out pageIndex, direction: 1))
                    return;

                // find the next non-out-of-sequence page

                int nextIndex;

                // FindIndex returns -1 when no later page qualifies, and JumpToPage ignores -1.
                nextIndex = pages.FindIndex (pageIndex, (page) => {
                    if (page.OutOfSequence)
                        return false;
                    return true;
                });

                JumpToPage (nextIndex);
            } catch (Exception ex) {
                AppDelegate.ProcessUnhandledException (ex, "While activating next page.");
            }
        }

        /// <summary>
        /// Mirrors ActivateNextPage with BeforeGoBack and SelectPreviousPage, but the fallback
        /// takes the previous visible page without skipping out-of-sequence ones.
        /// </summary>
        public void ActivatePreviousPage ()
        {
            try {
                int pageIndex;

                if (NoPages)
                    return;

                if (activePageController != null) {
                    activePageController.BeforeGoBack ();
                    var kind = activePageController.SelectPreviousPage ();
                    if (kind != WizardPages.Unknown) {
                        ActivatePage (kind);
                        return;
                    }
                }

                if (!GetPageNavIndex (startIndex: out pageIndex, direction: -1))
                    return;

                int visitedCount = 0, previousIndex;

                // FindIndex calls the predicate once per element from index 0, and visitedCount
                // counts those calls, so the result is pageIndex itself. Example pageIndex 5:
                // elements 0 to 4 return false while visitedCount climbs to 5, and element 5
                // returns true, giving 5.
                previousIndex = pages.FindIndex (visitedCount, delegate(WizardPageBaseController page) {
                    if (visitedCount > pageIndex)
                        return false;
                    if (visitedCount == pageIndex)
                        return true;
                    visitedCount++;
                    return false;
                });

                JumpToPage (previousIndex);
            } catch (Exception ex) {
                AppDelegate.ProcessUnhandledException (ex, "While activating previous page.");
            }
        }

        /// <summary>
        /// Publishes a generic ErrorContext on InstallationState, then shows the error page.
        /// ReturnToPage records the page that was on screen, and terminateApplication is carried
        /// along in the context.
        /// </summary>
        public void ActivateErrorPage (bool terminateApplication = false)
        {
            ErrorContext err = new ErrorContext {
                ErrorSummary = "Some errors have occurred.",
                TerminateApplication = terminateApplication
            };

            InstallationState.Instance.ErrorContext = err;

            if (activePageController != null) {
                err.ReturnToPage = activePageController.PageKind;
            }

            ActivatePage (WizardPages.ErrorPage);
        }

        /// <summary>
        /// With no anchor yet the count starts at 0, so a forward search begins at index 1. Null or
        /// hidden pages are skipped in the given direction. The method returns false when the walk
        /// leaves either end of the list, and throws if the anchor is no longer in pages.
        /// </summary>
        bool GetPageNavIndex (int direction, out int startIndex)
        {
            if (activeSequencePageController == null) {
                startIndex = 0;
            } else {
                startIndex = pages.IndexOf (activeSequencePageController);
                if (startIndex < 0)
                    throw new InvalidOperationException ("Internal error.");
            }

            startIndex = startIndex + direction;
            while (startIndex >= 0 && startIndex < pages.Count) {
                var nextPageController = pages [startIndex];
                if (nextPageController != null && !nextPageController.IsHidden)
                    return true;
                startIndex = startIndex + direction;
            }

            return false;
        }

        /// <summary>
        /// Out-of-range indexes, including -1 from FindIndex, are ignored. Only a null entry in
        /// pages throws.
        /// </summary>
        void JumpToPage (int index)
        {
            if (index < 0 || index >= pages.Count)
                return;

            WizardPageBaseController pageController = pages [index];
            if (pageController == null)
                throw new InvalidOperationException ("Internal error.");

            ActivatePage (pageController);
        }

        [Action ("OnGoBackClicked:")]
        void OnGoBackClicked (NSButton sender)
        {
            ActivatePreviousPage ();
        }

        [Action ("OnContinueClicked:")]
        void OnContinueClicked (NSObject sender)
        {
            // In quit mode only termination is requested; the wizard does not move on.
            if (quitMode) {
                NSRunningApplication.CurrentApplication.Terminate ();
                return;
            }
            ActivateNextPage ();
        }

        [Action ("OnMoreInfoClicked:")]
        void OnMoreInfoClicked (NSButton sender)
        {
            // Shows the error page without marking the application for termination.
            ActivateErrorPage ();
        }
    }
}
