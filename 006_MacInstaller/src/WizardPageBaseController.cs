/*
 * Base class for wizard page controllers. It holds the page's kind, bullet text and title, the
 * owning MainWindowController, and virtual hooks that the window calls as pages are added, shown,
 * left and navigated. Subclasses set their identity through Initialize and override SelectNextPage
 * and SelectPreviousPage to steer navigation. The base versions of those two return
 * WizardPages.Unknown, and the other hooks do nothing.
 */
using System;
using System.Runtime.CompilerServices;
using AppKit;
using Foundation;

using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Mac;

namespace MacInstaller
{
    [Register ("WizardPageBaseController")]
    public class WizardPageBaseController : NSViewController
    {
        public WizardPageBaseController (IntPtr handle) : base(handle)
        {
            Initialize(WizardPages.Unknown, "Unknown", null);
        }

        [Export ("initWithCoder:")]
        public WizardPageBaseController (NSCoder coder) : base(coder)
        {
            Initialize(WizardPages.Unknown, "Unknown", null);
        }

        /// <summary>
        /// Unlike the other constructors, this one does not call Initialize; the subclasses shown
        /// that use it call Initialize themselves with their own page kind.
        /// </summary>
        public WizardPageBaseController (string nibName, NSBundle bundle) : base(nibName, bundle)
        {
        }

        public WizardPageBaseController()
        {
            Initialize(WizardPages.Unknown, "Unknown", null);
        }

        public WizardPages PageKind { get; protected set; }
        public string BulletText { get; protected set; }
        public string PageTitle { get; protected set; }
        public bool IsHidden { get; set; }
        public bool OutOfSequence { get; protected set; }
        public MainWindowController Owner { get; private set; }

        public new WizardPageBase View => (WizardPageBase)base.View;

        protected virtual void Initialize(WizardPages kind, string bulletText, string pageTitle)
        {
            // Null texts become empty strings, so PageTitle and BulletText are never null after
            // Initialize.
            PageTitle = pageTitle ?? string.Empty;
            BulletText = bulletText ?? string.Empty;
            PageKind = kind;
        }

        // This is called when the page is initially instantiated.
        public virtual void AddedToOwner(MainWindowController owner)
        {
            if (owner == null)
            {
                throw new ArgumentNullException(nameof(owner));
            }

            Owner = owner;
        }

        /// <summary>
        /// Clears Owner; after this, EnableXcodeWarningIfNeeded can no longer reach the window.
        /// </summary>
        public virtual void RemovedFromOwner(MainWindowController owner) => Owner = null;

        // This is called when the page is made visible.
        public virtual void Activated(bool returningFromErrorPage)
        {
            // Do nothing.
        }

        // This is called when the page loses focus.
        public virtual void Deactivated()
        {
            // Do nothing.
        }

        // This is called right before moving off this page.
        public virtual void BeforeContinue()
        {
            // Do nothing.
        }

        // This is called right before going back to the previous page.
        public virtual void BeforeGoBack()
        {
            // Do nothing.
        }

        public virtual WizardPages SelectNextPage()
        {
            return WizardPages.Unknown;
        }

        public virtual WizardPages SelectPreviousPage()
        {
            return WizardPages.Unknown;
        }

        /// <summary>
        /// Blocks on the asynchronous Xcode check through Result. When Xcode is required, it
        /// records that Xcode is missing in the shared installation state and enables the no-Xcode
        /// prerequisites page, if an owner is set.
        /// </summary>
        protected void EnableXcodeWarningIfNeeded()
        {
            if (!Utilities.IsXcodeRequired().Result)
            {
                Log.Debug("Xcode installed, no need to remind.");

                return;
            }
            Log.Debug("Xcode not found, need to remind");

            InstallationState.Instance.XCodeIsMissing = true;

            Owner?.EnablePage(WizardPages.PrerequisitesNoXCode);
        }
    }
}
