/*
 * Controls the warning page for a developer tool missing from its standard place. On activation it
 * scans the top level of /Applications for bundles named Xcode*.app and ignores the one at the
 * standard path. If another such bundle is a real application, it enables GetXcodeButton, which
 * opens the store page. SelectNextPage forces Summary when InstallationState reports no pending
 * installations.
 */
using System;

using Foundation;
using AppKit;

using Xamarin.Web.Installer;
using System.IO;

namespace MacInstaller
{
	[Register ("WizardPageNoXCodeController")]
	public class WizardPageNoXCodeController : WizardPageBaseController
	{
		private static readonly string title = "Remember to install Xcode";

		public WizardPageNoXCodeController (IntPtr handle)
			: base (handle)
		{
			Initialize (WizardPages.PrerequisitesNoXCode, BULLET_TEXT, title);
		}

		[Export ("initWithCoder:")]
		public WizardPageNoXCodeController (NSCoder coder)
			: base (coder)
		{
			Initialize (WizardPages.PrerequisitesNoXCode, BULLET_TEXT, title);
		}

		public WizardPageNoXCodeController ()
			: base ("WizardPageNoXCode", NSBundle.MainBundle)
		{
			Initialize (WizardPages.PrerequisitesNoXCode, BULLET_TEXT, title);
		}

		#region Outlets
		
		[Outlet]
		private NSButton GetXcodeButton { get; set; }

		#endregion

		#region Designer Outlets

		private void ReleaseDesignerOutlets ()
		{
			if (GetXcodeButton != null) {
				GetXcodeButton.Dispose ();
				GetXcodeButton = null;
			}
		}

		#endregion

		#region Private static Properties

		const string UNSTABLE_XCODE_FOUND = "Xamarin.iOS requires that the iOS SDK and XCode are installed. Installer detected Xcode in a non standard location, however Xamarin Studio will not be able to locate it. If you are certain that the Xcode version is stable you will need to configure Xamarin Studio manually to point it to Xcode location:";
		const string UNSTABLE_XCODE_ITEM1 = "Start Xamarin Studio after installation";
		const string UNSTABLE_XCODE_ITEM2 = "Open application preferences";
		const string UNSTABLE_XCODE_ITEM3 = "Specify Xcode location in SDK Locations";
		const string BULLET_TEXT = "You may start the installation now, but you will need to install Xcode from the Mac app store before you can develop iOS apps.";

		#endregion

		#region NSView Strongly typed Properties

		public WizardPageNoXCode View {
			get {
				return (WizardPageNoXCode)base.View;
			}
		}

		#endregion

		/// <summary>
		/// Zero pending installations sends the wizard to Summary; any other count returns Unknown.
		/// </summary>
		public override WizardPages SelectNextPage ()
		{
			if (InstallationState.Instance.NumberOfInstallations == 0) {
				return WizardPages.Summary;
			}

			return WizardPages.Unknown;
		}

		public override void Activated (bool returningFromErrorPage)
		{
			// /Applications does not seem to exist, nothing to check
			if (!Directory.Exists ("/Applications")) {
				return;
			}
			
			// Going back is disabled only when /Applications exists; the early return above leaves
			// it as it was.
			Owner.DisableGoBack ();
			char[] bundleType = new char[4];
			bool nonStandardXcodeFound = false;
			foreach (var path in Directory.GetDirectories("/Applications", "Xcode*.app", SearchOption.TopDirectoryOnly)) {
				// The comparison ignores case, so any casing of the standard path counts as the
				// standard location.
				if (String.Compare (path, "/Applications/Xcode.app", StringComparison.OrdinalIgnoreCase) == 0)
					continue; // Xcode in the standard location, skip it

				// Check the bundle type (it should be APPL)
				var pkgInfo = Path.Combine (path, "Contents", "PkgInfo");
				// A missing PkgInfo, or one shorter than four characters, also skips the bundle;
				// the first bundle that passes ends the scan.
				if (!File.Exists (pkgInfo))
					continue;
				using (var fs = File.OpenRead (pkgInfo)) {
					using (var sr = new StreamReader (fs)) {
						if (sr.ReadBlock (bundleType, 0, 4) != 4)
							continue;
						if (bundleType[0] != 'A' || bundleType[1] != 'P' || bundleType[2] != 'P' || bundleType[3] != 'L')
							continue;
					}
				}
				nonStandardXcodeFound = true;
				break; // Found Xcode in non sanctioned path
			}

			// Xcode not found in a non standard location, nothing more to do
			if (!nonStandardXcodeFound) 
			{
				return;
			}

			// Enable the Mac App store button
			GetXcodeButton.Enabled = true;
		}

		[Action("OnGetXcodeClicked:")]
		void OnGetXcodeClicked (NSObject sender)
		{
			// Hands the fixed store URL to a new NSWorkspace, which opens it with the system's
			// default handler.
			var workspace = new NSWorkspace ();
			workspace.OpenUrl (new NSUrl ("https://itunes.apple.com/mx/app/xcode/id497799835?l=en&mt=12"));
		}
	}
}
