/*
 * Defines the view and controller base for every wizard page. WizardPageBase is a titleless NSBox
 * that paints the control background under its border. WizardPageBaseController carries each
 * page's kind, caption texts, visibility and sequence flags, plus virtual hooks.
 * MainWindowController calls these hooks around page swaps and navigation, and subclasses override
 * them to steer the flow. WizardPageError is a WizardPageBase subclass with no extra setup.
 */
using System;
using Foundation;
using AppKit;
using CoreGraphics;

using Xamarin.Web.Installer;

namespace MacInstaller
{
    [Register ("WizardPageBase")]
    public class WizardPageBase : NSBox
    {
        #region Constructors
        public WizardPageBase (IntPtr handle) : base (handle) {
            Initialize ();
        }

        [Export ("initWithCoder:")]
        public WizardPageBase (NSCoder coder) : base (coder) {
            Initialize ();
        }

        /// <summary>
        /// The box title is always null, and both title setters throw NotSupportedException.
        /// </summary>
        public override string Title {
            get { return null; }
            set { throw new NotSupportedException ("Box title cannot be set on a wizard page."); }
        }

        public override NSTitlePosition TitlePosition {
            get { return NSTitlePosition.NoTitle; }
            set { throw new NotSupportedException ("Title position cannot be set on a wizard page."); }
        }

        void Initialize () {
            Transparent = true;
            BoxType = NSBoxType.NSBoxCustom;
            BorderColor = NSColor.Black;
            BorderType = NSBorderType.LineBorder;
        }

        /// <summary>
        /// Fills the dirty rectangle with ControlBackground before the base class draws the border.
        /// </summary>
        public override void DrawRect (CGRect dirtyRect)
        {
            CGContext context = NSGraphicsContext.CurrentContext.GraphicsPort;
            
            NSColor.ControlBackground.Set();
            context.FillRect (dirtyRect);

            base.DrawRect (dirtyRect);
        }
        #endregion
    }

    [Register ("WizardPageBaseController")]
    public class WizardPageBaseController : NSViewController
    {
        #region Private Variables
        #endregion

        #region Constructors

        public WizardPageBaseController (IntPtr handle) : base (handle) {
            Initialize (WizardPages.Unknown, "Unknown", null);
        }

        [Export ("initWithCoder:")]
        public WizardPageBaseController (NSCoder coder) : base (coder) {
            Initialize (WizardPages.Unknown, "Unknown", null);
        }

        /// <summary>
        /// This constructor skips Initialize, so PageTitle and BulletText stay null and PageKind
        /// keeps its default unless a subclass sets them.
        /// </summary>
        public WizardPageBaseController (string nibName, NSBundle bundle) : base (nibName, bundle) {
        }

        public WizardPageBaseController () {
            Initialize (WizardPages.Unknown, "Unknown", null);
        }
        #endregion

        #region Public Properties
        public WizardPages PageKind { get; protected set; }

        public string BulletText { get; protected set; }
        public string PageTitle { get; protected set; }

        /// <summary>
        /// Publicly settable so MainWindowController can show or hide the page; hidden pages are
        /// skipped by index navigation.
        /// </summary>
        public bool IsHidden { get; set; }
        /// <summary>
        /// Such pages never become the navigation anchor and are passed over by the forward
        /// fallback.
        /// </summary>
        public bool OutOfSequence { get; protected set; }

        /// <summary>
        /// Non-null only between AddedToOwner and RemovedFromOwner, that is, while the page is on
        /// screen.
        /// </summary>
        public MainWindowController Owner { get; private set; }

        //strongly typed view accessor
        public new WizardPageBase View {
            get {
                return (WizardPageBase)base.View;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Null texts become empty strings, so callers can assign them to labels without a null
        /// check.
        /// </summary>
        protected virtual void Initialize (WizardPages kind, string bulletText, string pageTitle) {
            this.PageTitle = pageTitle ?? "";
            this.BulletText = bulletText ?? "";
            this.PageKind = kind;
        }

        public virtual void AddedToOwner (MainWindowController owner)
        {
            if (owner == null)
                throw new ArgumentNullException ("owner");
            this.Owner = owner;
        }

        public virtual void RemovedFromOwner (MainWindowController owner)
        {
            this.Owner = null;
        }

        public virtual void Activated (bool returningFromErrorPage) {
        }

        public virtual void Deactivated () {
        }
        #endregion

        #region Event handling callbacks
        public virtual void BeforeContinue ()
        {
            // Empty
        }

        public virtual void BeforeGoBack ()
        {
            // Empty
        }

        /// <summary>
        /// Returning Unknown lets the window fall back to list order; any other kind jumps straight
        /// to that page.
        /// </summary>
        public virtual WizardPages SelectNextPage ()
        {
            return WizardPages.Unknown;
        }

        public virtual WizardPages SelectPreviousPage ()
        {
            return WizardPages.Unknown;
        }
        #endregion

        /// <summary>
        /// Dereferences Owner, so this must run while the page is attached, for example from
        /// Activated. When Xcode is needed and missing, it flags the shared state and unhides the
        /// PrerequisitesNoXCode page.
        /// </summary>
        protected void EnableXcodeWarningIfNeeded ()
        {
            if (!Utilities.IsXcodeRequired ())
                return;

            InstallationState.Instance.XCodeIsMissing = true;
            Owner.EnablePage (WizardPages.PrerequisitesNoXCode);
        }
    }

    [Register ("WizardPageError")]
    public class WizardPageError : WizardPageBase
    {
        public WizardPageError (IntPtr handle) : base (handle) {
            Initialize ();
        }

        [Export ("initWithCoder:")]
        public WizardPageError (NSCoder coder) : base (coder) {
            Initialize ();
        }

        void Initialize () {
        }
    }
}
