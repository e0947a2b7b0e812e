// The wizard's jobs as a user drives them through the host stand-in's commands (see README).
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using Xunit;

namespace Tests.Wizard
{
	public class WizardTests
	{
		// From the start (of the program in app, else of the run's copy pointed at its server) to the
		// product list, with the EULA accepted.
		static void ToProductSelection (WizardRun run, string app = null)
		{
			if (app == null)
				run.Start (run.App, run.ManifestOption);
			else
				run.Start (app);
			run.WaitFor ("WizardPageEulaController");
			run.Type ("press ContinueButton", "ContinueButton is disabled");
			run.Type ("tick AgreeToEula", "is now ticked");
			run.Type ("press ContinueButton");
			run.WaitFor ("\"Which components would you like to install?\"");
		}

		// Keeps the Mac SDK alone ticked (the IDE, listed first, is checked after its install at the
		// absolute /Applications path, out of a test's reach) and walks to the installation page.
		static void ToInstallation (WizardRun run, string app = null)
		{
			ToProductSelection (run, app);
			run.Type ("tick Check#1", "is now not ticked");
			run.Type ("tick Check#3", "is now not ticked");
			run.Type ("press ContinueButton");
			run.WaitFor ("\"Please configure the installation\"");
			run.Type ("press ContinueButton");
			run.WaitFor ("\"Remember to install Xcode\"");
			run.Type ("press GetXcodeButton", "open: https://itunes.apple.com/");
			run.Type ("press ContinueButton");
			run.WaitFor ("install the following 3 components\"");
			// Commands run in turn: once the help answers, the listings asked before it are whole
			// (a listing's own lines can't answer it).
			run.Type ("help", "commands:");
			Assert.Matches ("DescriptionLabel +NSTextField +\"It's a total of [0-9.]+ KB to download.\"", run.Output);
			string listed = run.Output.Substring (run.Output.LastIndexOf ("install the following"));
			Assert.Contains ("Stand-in Mac SDK 6.0.0", listed);
			Assert.DoesNotContain ("Stand-in IDE", listed);
			Assert.DoesNotContain ("Android bindings", listed);
			run.Type ("press ContinueButton");
			run.WaitFor ("\"Software License Agreements\"");
			run.Type ("tick AcceptLicense", "is now ticked");
			run.Type ("tick AcceptLicense", "is now not ticked");
			run.Type ("press ContinueButton", "ContinueButton is disabled");
			run.Type ("tick AcceptLicense", "is now ticked");
			run.Type ("press ContinueButton");
		}

		[Fact]
		public void WalkInstallsTheSelectedProductsIntoTheHostRoot ()
		{
			using (var run = new WizardRun ()) {
				ToInstallation (run);
				run.WaitFor ("\"Installation successful\"");
				run.Quit ();

				Assert.True (File.Exists (Path.Combine (run.HostRoot, "Library/Frameworks/Xamarin.Mac.framework/Versions/6.0.0/Version")));
				Assert.True (File.Exists (Path.Combine (run.HostRoot, "Library/Frameworks/Mono.framework/Versions/6.12.0/bin/mono")));
				Assert.False (Directory.Exists (Path.Combine (run.HostRoot, "Applications/Visual Studio.app")));
				Assert.False (Directory.Exists (Path.Combine (run.HostRoot, "Developer/MonoAndroid")));
			}
		}

		// The image as the offline builder makes it, mounted and its program copy started as it is:
		// the copy reads the config the builder wrote and finds the store beside its bundle.
		[Fact]
		public void OfflineBuiltImageInstallsFromItsStoreWithTheServerStopped ()
		{
			using (var run = new WizardRun ()) {
				string image = Path.Combine (run.Root, "Offline.dmg"), volume = Path.Combine (run.Root, "volume");
				run.Start (run.App, "--offline-build", "--output=" + image, run.ManifestOption);
				run.WaitFor ("\"Total size:");
				// The save panel takes the next line typed, so nothing may come between.
				run.Type ("press StartButton");
				run.Type ("ok");
				run.WaitFor ("\"Offline installer created successfully.\"");
				run.Quit ();
				run.StopServer ();
				run.Run (Path.Combine (WizardRun.Repo, "stubs/mactools/usr/bin/hdiutil"), "attach", image, "-mountpoint", volume);
				Directory.Delete (Path.Combine (run.Home, "Library/Caches"), true);
				string before = Listing (volume);

				ToInstallation (run, Path.Combine (volume, "MacInstaller.app/Contents/MonoBundle"));
				run.WaitFor ("\"Installation successful\"");
				run.Quit ();
				Assert.True (File.Exists (Path.Combine (run.HostRoot, "Library/Frameworks/Xamarin.Mac.framework/Versions/6.0.0/Version")));
				Assert.True (File.Exists (Path.Combine (run.HostRoot, "Library/Frameworks/Mono.framework/Versions/6.12.0/bin/mono")));
				Assert.Equal (before, Listing (volume));
			}
		}

		static string Listing (string folder) => string.Join ("\n", Directory.GetFiles (folder, "*", SearchOption.AllDirectories).OrderBy (f => f)
			.Select (f => f + " " + new FileInfo (f).Length + " " + File.GetLastWriteTimeUtc (f).Ticks));

		[Fact]
		public void MenuOpensTheLogAndTheInstructionsAndNothingSelectedCannotContinue ()
		{
			using (var run = new WizardRun ()) {
				ToProductSelection (run);
				run.Type ("menu OnViewManualInstallationInstructions", "window shown");
				run.Type ("show InstructionsView", "Stand-in Mac SDK (version 6.0.0) and open the package");
				run.Type ("press DoneButton", "window closed");
				run.Type ("menu OnOpenInstallationLog");
				run.Type ("help", "commands:");
				string log = Regex.Match (run.OpenLog, @"--args (\S+/Library/Logs/\S+/InstallLog\.\d+\.txt)").Groups [1].Value;
				Assert.StartsWith (run.Home, log);
				Assert.True (File.Exists (log));

				run.Type ("tick Check#1");
				run.Type ("tick Check#2");
				run.Type ("tick Check#3", "is now not ticked");
				run.Type ("press ContinueButton", "ContinueButton is disabled");
				run.Quit ();
			}
		}

		// A manual instructions link to a file (fileopen:PATH?file=1) that is missing makes only the
		// file's folder, and reveals that.
		[Fact]
		public void InstructionsFileLinkToAMissingFileMakesItsFolderOnly ()
		{
			using (var run = new WizardRun ()) {
				string manifest = Path.Combine (run.Site, "Mac/Universal/InstallationManifest.xml"), text = File.ReadAllText (manifest);
				Assert.Contains ("<DefaultABI>x86</DefaultABI>", text);
				File.WriteAllText (manifest, text.Replace ("<DefaultABI>x86</DefaultABI>", "<DefaultABI>x86</DefaultABI><ManualInstructions><Para>"
					+ "<Link handler=\"file\" target=\"NDKTargetDir\" isDir=\"false\" isFile=\"true\">NDK file</Link></Para></ManualInstructions>"));
				ToProductSelection (run);
				run.Type ("menu OnViewManualInstallationInstructions", "window shown");
				run.Type ("choose InstructionsView NDK file", "following");
				run.Type ("help", "commands:");
				string folder = Path.Combine (run.Home, "Library/Developer");
				Assert.Contains ("-R " + folder + "/ .", run.OpenLog);
				Assert.True (Directory.Exists (folder));
				Assert.False (Directory.Exists (Path.Combine (folder, "android-ndk")));
				run.Quit ();
			}
		}

		[Fact]
		public void ServerStoppedDuringTheDownloadsFailsAndRetryRecoversOnceItIsBack ()
		{
			using (var run = new WizardRun ()) {
				run.HoldDownloads ();
				ToInstallation (run);
				run.WaitFor ("Waiting for the download of");
				run.StopServer ();
				run.WaitFor ("\"Download failure.\"");

				run.StartServer ();
				run.Type ("press RetryOperations");
				run.WaitFor ("\"Installation successful\"");
				run.Quit ();
				Assert.True (File.Exists (Path.Combine (run.HostRoot, "Library/Frameworks/Xamarin.Mac.framework/Versions/6.0.0/Version")));
			}
		}
	}
}
