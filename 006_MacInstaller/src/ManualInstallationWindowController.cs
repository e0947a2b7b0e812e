/*
 * Shows a window of manual installation steps rendered as HTML from the shared installation state,
 * and controls where its links lead. Construction renders the document. AwakeFromNib then fills
 * the intro label, wires the log and Done buttons, and loads either the rendered HTML or a fixed
 * fallback page into the web view. The nested policy delegate decides each navigation on the main
 * thread. It lets through only about URLs and one support mail link, ignores links the renderer
 * does not recognise, and turns recognised run, fileopen and web links into actions outside the
 * view.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Foundation;
using AppKit;
using System.Text;

using Xamarin.Web.Installer;
using System.Linq;

namespace MacInstaller
{
	[Register ("ManualInstallationWindowController")]
	public class ManualInstallationWindowController  : NSWindowController
	{
		/// <summary>
		/// Rendered instructions. It is empty when there are no software items and null when
		/// rendering threw, and either case selects the fallback page.
		/// </summary>
		string htmlText;
		/// <summary>
		/// Only the bool constructor sets this. Otherwise it stays null and the nib's label text is
		/// kept.
		/// </summary>
		string introText;
		/// <summary>
		/// The policy delegate also consults this. It is set to null when rendering fails, which
		/// makes every link unknown.
		/// </summary>
		InstallationDocsRenderer docRenderer;

		public ManualInstallationWindowController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public ManualInstallationWindowController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		public ManualInstallationWindowController (bool error) : base ("ManualInstallationWindow")
		{
			var introSB = new StringBuilder ();
			// With error true, the intro gets a leading error line; the instruction sentence is
			// always appended.
			if (error) {
				introSB.AppendLine ("An error has occurred.");
			}
			introSB.Append ("Please follow the steps outlined below in order to install the missing software.");
			introText = introSB.ToString ();

			Initialize ();
		}

		#region Initializing and releasing designer outlets
		[Outlet] AppKit.NSButton DoneButton { get; set; }

		[Outlet] WebKit.WebView InstructionsView { get; set; }

		[Outlet] AppKit.NSTextField IntroLabel { get; set; }

		[Outlet] AppKit.NSButton OpenLogButton { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (InstructionsView != null) {
				InstructionsView.Dispose ();
				InstructionsView = null;
			}

			if (DoneButton != null) {
				DoneButton.Dispose ();
				DoneButton = null;
			}

			if (IntroLabel != null) {
				IntroLabel.Dispose ();
				IntroLabel = null;
			}

			if (OpenLogButton != null) {
				OpenLogButton.Dispose ();
				OpenLogButton = null;
			}
		}

		#endregion
		//strongly typed window accessor
		public new ManualInstallationWindow Window {
			get {
				return (ManualInstallationWindow)base.Window;
			}
		}

		void Initialize ()
		{
			try {
				docRenderer = new InstallationDocsRenderer ();
				var sw = new StringWriter ();
				if(InstallationState.Instance.SoftwareItems != null) {
					// Until DetectionComplete is set, every non-null item is rendered. Afterwards
					// only items with NeedsInstall are rendered.
					bool needAllItems = !InstallationState.Instance.DetectionComplete;
					docRenderer.Render (InstallationState.Instance.SoftwareItems.Values.Where (s => s != null && (needAllItems || s.NeedsInstall)).ToList (), sw);
				}
				
				htmlText = sw.ToString ();
			} catch (Exception ex) {
				// Render errors are logged rather than thrown, which leaves htmlText null.
				Log.Exception ("Doc render failed", ex);
				docRenderer = null;
			}
		}

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();

			if (!String.IsNullOrEmpty (introText)) {
				IntroLabel.StringValue = introText;
			}

			OpenLogButton.Activated += (sender, e) => {
				Xamarin.Web.Installer.Utilities.OpenInstallationLog ();
			};

			DoneButton.Activated += delegate {
				Window.Close ();
			};

			InstructionsView.ApplicationNameForUserAgent = String.Format ("{0} Installer", "Visual Studio for Mac Preview");
			InstructionsView.ContinuousSpellCheckingEnabled = false;
			// The delegate decides every link click inside the instructions.
			InstructionsView.PolicyDelegate = new BrowserPolicyDelegate (this);
			InstructionsView.ShouldCloseWithWindow = true;
			if (!String.IsNullOrEmpty (htmlText)) {
				InstructionsView.MainFrame.LoadHtmlString (htmlText, null);
			} else {
				InstructionsView.MainFrame.LoadHtmlString (String.Format (@"
<html>
<head><title>Manual installation instructions not available</title></head>
<body>
<p>We apologize but manual installation instructions cannot be generated at this point.</p>
<p>Please contact <strong>Installer Support &lt;{0}&gt;</strong> for help. Thank you!</p>
</body>
", "support@installer.example"), null);
			}
		}

		void HandleDecidePolicyForMimeType (object sender, WebKit.WebMimeTypePolicyEventArgs e)
		{
		}

		void HandleDecidePolicyForNewWindow (object sender, WebKit.WebNewWindowPolicyEventArgs e)
		{
		}

		void HandleDecidePolicyForNavigation (object sender, WebKit.WebNavigationPolicyEventArgs e)
		{
		}

		class BrowserPolicyDelegate : WebKit.WebPolicyDelegate
		{
			readonly ManualInstallationWindowController owner;
			static readonly HashSet<string> downloadableSchemes = new HashSet <string> (StringComparer.OrdinalIgnoreCase) {
				"http",
				"https",
				"ftp"
			};

			public BrowserPolicyDelegate (ManualInstallationWindowController owner)
			{
				if (owner == null) {
					throw new ArgumentNullException ("owner");
				}

				this.owner = owner;
			}
			
			public override void DecidePolicyForNavigation (WebKit.WebView webView, NSDictionary actionInformation, NSUrlRequest request, WebKit.WebFrame frame, NSObject decisionToken)
			{
				NSApplication.SharedApplication.InvokeOnMainThread (() => {
					// Checks run in order and the first match decides. Any scheme containing about
					// is allowed to load.
					if (request.Url.Scheme.Contains ("about")) {
						WebKit.WebView.DecideUse (decisionToken);
						return;
					}

					// The only mailto allowed is the support address from the fallback page,
					// compared exactly.
					if (request.Url.Scheme.Contains ("mailto") && String.Compare ("support@installer.example", request.Url.ResourceSpecifier, StringComparison.Ordinal) == 0) {
						WebKit.WebView.DecideUse (decisionToken);
						return;
					}
				      
					// Anything the renderer did not produce is ignored before any scheme-specific
					// action, so run and fileopen links act only when they are known.
					if (!IsKnownUrl (request.Url)) {
						WebKit.WebView.DecideIgnore (decisionToken);
						return;
					}

					// The action is carried out here and the load itself is ignored, so the
					// instructions stay on screen.
					if (request.Url.Scheme.StartsWith ("run", StringComparison.OrdinalIgnoreCase)) {
						RunExecutable (request.Url);
						WebKit.WebView.DecideIgnore (decisionToken);
						return;
					}


					if (request.Url.Scheme.StartsWith ("fileopen", StringComparison.OrdinalIgnoreCase)) {
						OpenInFinder (request.Url);
						WebKit.WebView.DecideIgnore (decisionToken);
						return;
					}

					// Web links open in the default browser. Any other scheme is simply ignored.
					if (downloadableSchemes.Contains (request.Url.Scheme)) {
						Xamarin.Web.Installer.Utilities.OpenUrlInDefaultBrowser (request.Url.ToString());
					}

					WebKit.WebView.DecideIgnore (decisionToken);
				});
			}
			
			public override void DecidePolicyForNewWindow (WebKit.WebView webView, NSDictionary actionInformation, NSUrlRequest request, String newFrameName, NSObject decisionToken)
			{
				// New-window requests are always refused.
				WebKit.WebView.DecideIgnore (decisionToken);
			}
			
			void RunExecutable (NSUrl url)
			{
				// Only the URL path names the executable. It must exist and be executable,
				// otherwise the click is only logged.
				string exe = url.Path;
				if (!File.Exists (exe) || !Xamarin.Web.Installer.Utilities.IsFileExecutable (exe)) {
					Log.Warning ("File {0} doesn't exist or is not executable", exe);
					return;
				}
				
				List <string> args = null;

				// Each query variable becomes one argument, in order. With no query variables, a
				// null argument array is passed.
				Xamarin.Web.Installer.Utilities.ForEachQueryVariable (url.Query, arg => {
					if (args == null) {
						args = new List <string> ();
					}
					args.Add (arg);
				});
				
				int status;
				Xamarin.Installer.Common.CommonUtilities.RunCommand (exe, out status, true, args != null ? args.ToArray () : null);
			}
			
			void OpenInFinder (NSUrl url)
			{
				string path = url.Path;
				bool fileExists = File.Exists (path);
				bool dirExists = !fileExists && Directory.Exists (path);
				
				// Directory is the default. dir=0 clears it and file=1 sets file mode in its place.
				// Absent flags, or dir=0 alone, fall back to directory.
				bool shouldBeDir = true;
				bool shouldBeFile = false;
				
				Xamarin.Web.Installer.Utilities.ForEachQueryVariable (url.Query, arg => {
					if (arg.StartsWith ("dir=", StringComparison.Ordinal)) {
						shouldBeDir &= !Xamarin.Web.Installer.Utilities.QueryVariableEquals (arg, "0");
					} else if (arg.StartsWith ("file=", StringComparison.Ordinal)) {
						shouldBeFile |= Xamarin.Web.Installer.Utilities.QueryVariableEquals (arg, "1");
						shouldBeDir &= !shouldBeFile;
					}
				});
				
				if ((shouldBeDir && shouldBeFile) || (!shouldBeDir && !shouldBeFile)) {
					shouldBeDir = true;
					shouldBeFile = false;
				}
				
				string dir;
				// A missing target is created as a directory, using the parent folder when a file
				// was requested. A failure is only logged. The deepest existing folder is then
				// revealed, and the reveal is abandoned only if no ancestor exists.
				if (!fileExists && !dirExists) {
					// Client is asking us to create a path: either a file or a directory in the final path component (the one following
					// the last / character in the path)
					
					if (shouldBeFile) {
						// Example: a fileopen link to a missing /tmp/a/b.txt with file=1 creates
						// /tmp/a. With no flags, it creates /tmp/a/b.txt as a folder.
						dir = Path.GetDirectoryName (path);
					} else {
						dir = path;
					}
					
					try {
						Directory.CreateDirectory (dir);
					} catch (Exception ex) {
						Log.Exception ("Failed to create directory '{0}'.", ex, dir);
					}
					
					string existing = Xamarin.Web.Installer.Utilities.GetDeepestExistingDir (dir);
					if (existing == null) {
						Log.Warning ("Unable to reveal {0} in Finder. File or directory does not exist", path);
						return;
					}
					path = existing;
				}
				
				// An existing file is revealed through its parent folder. A folder, or the path
				// substituted above, is used as it is.
				if (fileExists) {
					dir = Path.GetDirectoryName (path);
				} else {
					dir = path;
				}
				
				// A trailing separator is added, so /tmp/a becomes /tmp/a/.
				if (dir [dir.Length - 1] != Path.DirectorySeparatorChar) {
					dir += Path.DirectorySeparatorChar;
				}
				
				int status;
				// open -R asks Finder to reveal the given location.
				Xamarin.Installer.Common.CommonUtilities.RunCommand ("/usr/bin/open", out status, true, "-R", dir, ".");
			}
			
			bool IsKnownUrl (NSUrl url)
			{
				// False whenever rendering failed, because no renderer is left to recognise
				// anything.
				return owner.docRenderer != null && owner.docRenderer.IsKnownUrl (url.ToString ());
			}
		}
	}
}
