/*
 * Checks how the program starts up, in two ways. The private static MainClass.ParseOptions is
 * called through reflection to show how successive option lists combine. The built assembly is
 * also launched as a child process, driven through standard input, to show it opens the EULA page
 * and exits with code 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

using MacInstaller;
using Xunit;

using WebUtilities = Xamarin.Web.Installer.Utilities;

namespace Tests.Program
{
	[Collection ("Installer")]
	public class StartTests
	{
		// Main parses XI_OPTIONS first and then the command line, each through ParseOptions.
		static void ParseOptions (params string[] args)
		{
			Type mainClass = typeof (AppDelegate).Assembly.GetType ("MacInstaller.MainClass");
			mainClass.GetMethod ("ParseOptions", BindingFlags.NonPublic | BindingFlags.Static).Invoke (null, new object[] { args });
		}

		[Fact]
		public void CommandLineWinsOverEnvironmentAndMalformedOptionKeepsWhatWasApplied ()
		{
			try {
				// This first call plays the part of XI_OPTIONS.
				ParseOptions ("--manifest=http://127.0.0.1:1/env.xml", "--offline-build");
				Assert.True (AppDelegate.OfflineMode);

				ParseOptions ("--manifest=http://127.0.0.1:1/cli.xml", "--force-from-resources");
				Assert.Equal ("http://127.0.0.1:1/cli.xml", WebUtilities.ForcedManifestUrl);
				Assert.True (WebUtilities.ForceManifestFromResources);
				// The command-line call has no --offline-build, and it turns OfflineMode back off.
				Assert.False (AppDelegate.OfflineMode);

				// A bare --manifest with no value leaves the URL from earlier in the same call in
				// place.
				ParseOptions ("--manifest=http://127.0.0.1:1/kept.xml", "--manifest");
				Assert.Equal ("http://127.0.0.1:1/kept.xml", WebUtilities.ForcedManifestUrl);
			} finally {
				// The statics are reset even when an assertion fails.
				WebUtilities.ForcedManifestUrl = null;
				WebUtilities.ForceManifestFromResources = false;
				AppDelegate.OfflineMode = false;
			}
		}

		[Fact]
		public void StartShowsTheFirstWizardPageAndQuits ()
		{
			string home = Path.Combine (Path.GetTempPath (), "start-tests-" + Guid.NewGuid ().ToString ("N"));
			Directory.CreateDirectory (home);
			try {
				var psi = new ProcessStartInfo ("dotnet", typeof (AppDelegate).Assembly.Location) {
					RedirectStandardInput = true,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					UseShellExecute = false,
				};
				// Home, documents and host root all point at the temporary folder, so the run
				// writes nothing outside it.
				psi.Environment ["HOME"] = home;
				psi.Environment ["XDG_DOCUMENTS_DIR"] = home;
				psi.Environment ["XI_HOST_ROOT"] = home;
				using (Process process = Process.Start (psi)) {
					// "windows" asks for the window listing that the asserts read, and "quit" ends
					// the program.
					process.StandardInput.WriteLine ("windows");
					process.StandardInput.WriteLine ("quit");
					string output = process.StandardOutput.ReadToEnd ();
					Assert.True (process.WaitForExit (60000));

					Assert.Contains ("PageTitle                    NSTextField            \"Terms & Conditions\"", output);
					Assert.Contains ("WizardPageEulaController (view WizardPageEula)", output);
					Assert.Contains ("application terminated", output);
					Assert.Equal (0, process.ExitCode);
				}
			} finally {
				Directory.Delete (home, true);
			}
		}
	}
}
