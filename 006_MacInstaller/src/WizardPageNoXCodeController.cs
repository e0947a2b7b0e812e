/*
 * Shows the wizard page used when Xcode is missing. Each constructor registers the page as
 * PrerequisitesNoXCode with its fixed bullet text and title. Activated adjusts the owner's
 * navigation and the Get Xcode button when the page is shown, and SelectNextPage routes onward
 * using the shared InstallationState singleton.
 */
using System;
using System.IO;
using Foundation;
using AppKit;
using Xamarin.Web.Installer;

namespace MacInstaller
{
	[Register("WizardPageNoXCodeController")]
	public class WizardPageNoXCodeController : WizardPageBaseController
	{
		private const string UNSTABLE_XCODE_FOUND = "Xamarin.iOS requires that the iOS SDK and XCode are installed. Installer detected Xcode in a non standard location, however Xamarin Studio will not be able to locate it. If you are certain that the Xcode version is stable you will need to configure Xamarin Studio manually to point it to Xcode location:";
		private const string UNSTABLE_XCODE_ITEM1 = "Start Xamarin Studio after installation";
		private const string UNSTABLE_XCODE_ITEM2 = "Open application preferences";
		private const string UNSTABLE_XCODE_ITEM3 = "Specify Xcode location in SDK Locations";

		private const string BULLET_TEXT = "You may start the installation now, but you will need to install Xcode from the Mac app store before you can develop iOS apps.";
	    private static readonly string title = "Remember to install Xcode";

        #region Constructors

        // Called when created from unmanaged code
        public WizardPageNoXCodeController(IntPtr handle) : base(handle)
        {
            Initialize(WizardPages.PrerequisitesNoXCode, BULLET_TEXT, title);
        }
        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
		public WizardPageNoXCodeController(NSCoder coder) : base(coder)
		{
			Initialize(WizardPages.PrerequisitesNoXCode, BULLET_TEXT, title);
		}
		// Call to load from the XIB/NIB file
		public WizardPageNoXCodeController() : base("WizardPageNoXCode", NSBundle.MainBundle)
		{
			Initialize(WizardPages.PrerequisitesNoXCode, BULLET_TEXT, title);
		}

		#endregion

		//strongly typed view accessor
		public new WizardPageNoXCode View
		{
			get
			{
				return (WizardPageNoXCode)base.View;
			}
		}

		#region Views

		[Outlet]
		NSButton GetXcodeButton { get; set;}
		#endregion

		/// <summary>
		/// Routing reads InstallationState.Instance.NumberOfInstallations. With zero pending
		/// installations the next page is Summary, and any positive count makes this method return
		/// WizardPages.Unknown.
		/// </summary>
		public override WizardPages SelectNextPage()
		{
            if (InstallationState.Instance.NumberOfInstallations == 0)
			{
				return WizardPages.Summary;
			}
			return WizardPages.Unknown;
		}

        /// <summary>
        /// Both early returns leave the button in the state the nib gave it. Without an
        /// /Applications directory, the owner's go-back button is not disabled either.
        /// </summary>
        public override void Activated(bool returningFromErrorPage)
        {
            if (!Directory.Exists("/Applications"))
            {
                return;
            }

            Owner.DisableGoBack();

            //If we're here because of xcode missing then enable GetXcode button
            if (!InstallationState.Instance.XCodeIsMissing)
            {
                return;
            }

            // The button is enabled only while InstallationState reports Xcode missing.
            GetXcodeButton.Enabled = true;
        }

		#region Events
		[Action ("OnGetXcodeClicked:")]
		void OnGetXcodeClicked(NSObject sender)
		{
			// Opens the fixed URL through NSWorkspace, which passes it to the system's default
			// handler for that scheme. Nothing on this page tracks what happens after that.
			var workspace = new NSWorkspace();
			workspace.OpenUrl(new NSUrl ("https://itunes.apple.com/mx/app/xcode/id497799835?l=en&mt=12"));
		}
		#endregion

		/// <summary>
		/// Disposes the outlet and sets it to null, so a second call finds nothing to release.
		/// </summary>
		void ReleaseDesignerOutlets()
		{
			if (GetXcodeButton != null) 
			{
				GetXcodeButton.Dispose ();
				GetXcodeButton = null;
			}
		}
	}
}
