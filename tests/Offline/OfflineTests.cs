// The offline builder and offline mode as the program runs them: products and the Android
// catalogue served on 127.0.0.1, the image made through the hdiutil and SetFile stand-ins
// (stubs/mactools), and a store read with no server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

using OfflineDownloader;
using Xamarin.Installer.Common;
using Xamarin.Web.Installer;
using Xunit;

namespace Tests.Offline
{
	/// <summary>
	/// Same xUnit collection as the other singleton tests, so they never run at the same time.
	/// </summary>
	[Collection ("Installer")]
	public class OfflineTests : IDisposable
	{
		/// <summary>
		/// Flags used to reach the creator's non-public members through reflection.
		/// </summary>
		const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
		/// <summary>
		/// The creator type is found by name in the assembly that defines IOfflineBuilderWindow.
		/// </summary>
		static readonly Type Creator = typeof (IOfflineBuilderWindow).Assembly.GetType ("OfflineDownloader.OfflineInstallerCreator");
		/// <summary>
		/// Keys in Files are URL paths starting with a slash. Site ends in a slash, so
		/// "{site}dl/fw.pkg" is served from "/dl/fw.pkg".
		/// </summary>
		readonly FileServer server = new FileServer ();
		readonly Dictionary<string, byte[]> files;
		/// <summary>
		/// xUnit builds a new instance for each test, so the Guid gives every test its own
		/// temporary folder.
		/// </summary>
		readonly string site, root = Path.Combine (Path.GetTempPath (), "offline-tests-" + Guid.NewGuid ().ToString ("N"));

		public OfflineTests ()
		{
			files = server.Files;
			site = server.Site;
			Directory.CreateDirectory (root);
			files ["/Mac/Universal/InstallationManifest.xml"] = Encoding.UTF8.GetBytes ($@"<Updates>
  <Update><Name>Framework</Name><GenericName>MONO</GenericName><Version>1.0</Version><Url>{site}dl/fw.pkg</Url></Update>
  <Update><Name>Android SDK</Name><GenericName>ASDK</GenericName><Version>r25</Version><Url>{site}dl/sdk.zip</Url>
    <RepositoryUrl>{site}android/sdk.xml</RepositoryUrl><Platforms>25</Platforms></Update></Updates>");
			files ["/dl/fw.pkg"] = new byte[] { 1, 2, 3 };
			files ["/dl/sdk.zip"] = new byte[] { 4, 5 };
			// The catalogue's relative url p25.zip resolves beside sdk.xml, which is why it is
			// served at /android/p25.zip.
			files ["/android/sdk.xml"] = Encoding.UTF8.GetBytes ("<sdk><platform api='25' revision='3'><urls><url>p25.zip</url></urls></platform></sdk>");
			files ["/android/p25.zip"] = new byte[] { 6 };
		}

		/// <summary>
		/// Undoes every static setting, environment variable and offline property a test may
		/// change, because they outlive the test instance. The folder is deleted last.
		/// </summary>
		public void Dispose ()
		{
			server.Dispose ();
			Utilities.ForcedManifestUrl = null;
			Utilities.UseTestXamarinAndroidSDKManifest = false;
			Utilities.TestXamarinAndroidSDKManifestURL = null;
			SetOffline (false, "");
			Environment.SetEnvironmentVariable ("XI_HOST_TOOLS", null);
			Environment.SetEnvironmentVariable ("XI_HOST_ROOT", null);
			Directory.Delete (root, true);
		}


		/// <summary>
		/// Sets both offline properties on the singleton together, so the mode and the store path
		/// always agree.
		/// </summary>
		static void SetOffline (bool on, string store)
		{
			typeof (InstallationState).GetProperty ("OfflineMode").SetValue (InstallationState.Instance, on);
			typeof (InstallationState).GetProperty ("OfflineStorePath").SetValue (InstallationState.Instance, store);
		}

		/// <summary>
		/// Returns what the command printed and discards its exit code.
		/// </summary>
		static string Run (string file, params string[] args) => CommonUtilities.RunCommand (file, out _, true, args);

		/// <summary>
		/// Records each UI mode set and the last error text, and ignores the builder's events and
		/// progress calls.
		/// </summary>
		sealed class Window : IOfflineBuilderWindow
		{
			public event EventHandler Start { add { } remove { } }
			public event EventHandler Cancel { add { } remove { } }
			public string DefaultOutputPath { get; set; }
			public string OutputPath { get; set; }
			public List<OfflineBuilderComponent> Components { get; set; }
			public List<OfflineBuilderUIMode> Modes = new List<OfflineBuilderUIMode> ();
			public string Error;
			public void SetDownloadProgress (long currentBytes, long totalBytes, double currentPercent, double totalPercent, decimal speed, string speedUnit, TimeSpan remainingTime) { }
			public void SetProgressMessage (string format, params object[] args) { }
			public void SetUIMode (OfflineBuilderUIMode mode) => Modes.Add (mode);
			public void ShowError (string title, string format, params object[] args) => Error = String.Format (format, args);
			public void DownloadStarting (OfflineBuilderComponent component) { }
			public void DownloadDone (OfflineBuilderComponent component) { }
			public void BackendReady (ulong totalDownloadSize) { }
			public void FlashWindow () { }
		}

		[Fact]
		public void BuilderDownloadsEveryProductAndMakesTheImageWithItsOfflineConfig ()
		{
			// The program then finds hdiutil and SetFile under the repository's stubs/mactools,
			// and it treats the temporary folder as its host root.
			Environment.SetEnvironmentVariable ("XI_HOST_TOOLS", Path.Combine (Wizard.WizardRun.Repo, "stubs/mactools"));
			Environment.SetEnvironmentVariable ("XI_HOST_ROOT", root);
			// The Android catalogue and the installer manifest are both read from the local
			// server.
			Utilities.UseTestXamarinAndroidSDKManifest = true;
			Utilities.TestXamarinAndroidSDKManifestURL = site + "android/sdk.xml";
			Utilities.ForcedManifestUrl = site + "Mac/Universal/InstallationManifest.xml";
			InstallationState.Instance.SetInstallationPath (Utilities.GetInstallerManifest (), force: true);
			InstallationState.Instance.OfflineBuildMode = true;
			var window = new Window { OutputPath = Path.Combine (root, "Offline.dmg") };
			// The true argument lets Activator call a non-public constructor.
			object creator = Activator.CreateInstance (Creator, true);
			Creator.GetField ("builderWindow", Any).SetValue (creator, window);

			try {
				// DetectionComplete runs before DoRun, the order the builder needs to know its
				// components first.
				Creator.GetMethod ("DetectionComplete", Any).Invoke (creator, new object[] { InstallationState.Instance });
				Creator.GetMethod ("DoRun", Any).Invoke (creator, new object[] { Path.Combine (root, "work"), TasksManager.Instance });
			} finally {
				// Reset in finally, so a throwing DoRun does not leave build mode on for later
				// tests.
				InstallationState.Instance.OfflineBuildMode = false;
			}

			Assert.Null (window.Error);
			Assert.Equal (new[] { OfflineBuilderUIMode.Downloading, OfflineBuilderUIMode.Creating, OfflineBuilderUIMode.Error }, window.Modes);
			// tar -tjf lists the bzip2 archive one name per line. The appended "\n" makes each
			// check match a whole name, not just the start of a longer one.
			string listing = Run ("tar", "-tjf", window.OutputPath);
			foreach (string f in new[] { "files/fw.pkg", "files/sdk.zip", "files/p25.zip", "files/sdk.xml", "files/Mac/Universal/InstallationManifest.xml" })
				Assert.Contains (f + "\n", listing);
			string manifest = Run ("tar", "-xjOf", window.OutputPath, "files/Mac/Universal/InstallationManifest.xml");
			Assert.Contains ("<Url>file://ROOT/fw.pkg</Url>", manifest);
			Assert.Contains ("<RepositoryUrl>file://ROOT/sdk.xml</RepositoryUrl>", manifest);
			// The trailing slash is trimmed first, otherwise GetFileName would return "" (for
			// example "/x/bin/" becomes "bin").
			string bundle = Path.GetFileName (AppContext.BaseDirectory.TrimEnd ('/'));
			string config = Run ("tar", "-xjOf", window.OutputPath, bundle + "/Contents/MonoBundle/QuadeLin.exe.config");
			Assert.Contains ("<add key=\"OfflineMode\" value=\"true\" />", config);
			// The working folder passed to DoRun is gone afterwards.
			Assert.False (Directory.Exists (Path.Combine (root, "work")));
		}

		[Fact]
		public void OfflineModeReadsManifestAndArchivesFromTheStore ()
		{
			string store = Path.Combine (root, "store");
			Directory.CreateDirectory (Path.Combine (store, "Mac/Universal"));
			File.WriteAllText (Path.Combine (store, "Mac/Universal/InstallationManifest.xml"), "<Updates><Update><Name>Framework</Name><GenericName>MONO</GenericName><Url>file://ROOT/fw.pkg</Url></Update></Updates>");
			File.WriteAllBytes (Path.Combine (store, "fw.pkg"), new byte[] { 1, 2, 3 });
			// With the server gone, any answer below must come from the store.
			server.Dispose ();
			Utilities.ForcedManifestUrl = null;
			SetOffline (true, store);

			Assert.Contains ("file://ROOT/fw.pkg", Utilities.GetInstallerManifest ());
			// 3 is the byte count of the fw.pkg written to the store.
			Assert.Equal (3ul, Utilities.GetDownloadSize ("file://ROOT/fw.pkg"));
			// Only the path /fw.pkg matters, so an unknown host still reads the store's file. The
			// callback copies the source stream to the target.
			string saved = Utilities.DownloadUrl ("http://any.host/fw.pkg", (n, from, to, s) => from.CopyTo (to), noCache: true);
			Assert.Equal (new byte[] { 1, 2, 3 }, File.ReadAllBytes (saved));
			// A file missing from the store gives size 0 instead of an error.
			Assert.Equal (0ul, Utilities.GetDownloadSize ("file://ROOT/missing.pkg"));

			// Only the URL's path counts; a file name given instead replaces its last part.
			Assert.Equal (store + "/a/b.zip", Utilities.GetOfflineModePathFromUrl ("http://h:1/a/b.zip?q=1"));
			Assert.Equal (store + "/a/c.zip", Utilities.GetOfflineModePathFromUrl ("http://h/a/b.zip", "c.zip"));
			// A blank URL maps to an empty string.
			Assert.Equal ("", Utilities.GetOfflineModePathFromUrl ("  "));
			SetOffline (false, "");
			// With offline mode off, the URL comes back unchanged.
			Assert.Equal ("http://h/a/b.zip", Utilities.GetOfflineModePathFromUrl ("http://h/a/b.zip"));
		}

		[Fact]
		public void OfflineBuildModeIsNamedWithAnyPrefixAndCase ()
		{
			Func<string[], bool> isMode = args => (bool) Creator.GetMethod ("IsOfflineBuildMode").Invoke (null, new object[] { args });

			// Any of the prefixes --, -, / or none is accepted, in any case and with surrounding
			// spaces. --offline-builder passes too.
			foreach (string arg in new[] { "--offline-build", "-offline-build", "/OFFLINE-BUILD", "offline-build", " --offline-build ", "--offline-builder" })
				Assert.True (isMode (new[] { "--manifest=x", arg }), arg);
			// Rejected: null, an empty list, and lists whose arguments are other options, have
			// three dashes, or carry the words only as a value.
			foreach (string[] args in new[] { null, new string[0], new[] { "--offline", "---offline-build", "--output=offline-build" } })
				Assert.False (isMode (args));
		}
	}
}
