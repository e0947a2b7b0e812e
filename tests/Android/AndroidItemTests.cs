// The Android SDK item as the program runs it: manifest entry, catalogue and archives served on
// 127.0.0.1, SDK, NDK and AVD written under the tests' temporary home folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

using Xamarin.Installer.AndroidSDK;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;
using Xunit;

namespace Tests.Android
{
	/// <summary>
	/// The Installer collection shares the LibraryHome fixture, so the home folder is a temporary
	/// folder set up by Utilities.Init, and xUnit runs these tests one at a time alongside the
	/// other library tests.
	/// </summary>
	[Collection ("Installer")]
	public class AndroidItemTests : IDisposable
	{
		/// <summary>
		/// Zip gives any entry starting with "#!" executable permissions, so this one-line script
		/// extracts as a runnable file that does nothing.
		/// </summary>
		const string Script = "#!/bin/sh\n";
		/// <summary>
		/// The loop leaves the last argument in $last, and truncate then makes that file exactly 1
		/// MiB; the test checks an sdcard.img of 1 &lt;&lt; 20 bytes against SdCardSize 1.
		/// </summary>
		const string MkSdCard = "#!/bin/sh\nfor last; do :; done\ntruncate -s 1M \"$last\"\n";
		readonly FileServer server = new FileServer ();
		/// <summary>
		/// This is the server's own Files dictionary, so whatever Publish stores here is served at
		/// once under that path.
		/// </summary>
		readonly Dictionary<string, byte[]> files;
		readonly string site;

		public AndroidItemTests ()
		{
			files = server.Files;
			site = server.Site;
			// The next two settings must be in place before Item loads the manifest, so that the
			// SDK catalogue is read from the local server at /android/sdk.xml.
			Utilities.UseTestXamarinAndroidSDKManifest = true;
			Utilities.TestXamarinAndroidSDKManifestURL = site + "android/sdk.xml";
		}

		public void Dispose ()
		{
			// The home folder belongs to the whole collection, so the SDK, NDK and AVDs written
			// under it are removed here; otherwise a later test would find the item already
			// installed.
			server.Dispose ();
			foreach (string dir in new[] { ".android", "Library/Developer" })
				if (Directory.Exists (Path.Combine (Utilities.HomeDirectory, dir)))
					Directory.Delete (Path.Combine (Utilities.HomeDirectory, dir), true);
		}


		/// <summary>
		/// Builds the archive in memory. The stream is left open so the bytes can be read after the
		/// archive is disposed, because disposing is what writes the archive's central directory.
		/// </summary>
		static byte[] Zip (params (string path, string text)[] entries)
		{
			var ms = new MemoryStream ();
			using (var zip = new ZipArchive (ms, ZipArchiveMode.Create, true))
				foreach (var (path, text) in entries) {
					ZipArchiveEntry e = zip.CreateEntry (path);
					// The upper 16 bits of ExternalAttributes hold the Unix mode: 0x81ed is a
					// regular file with 0755 and 0x81a4 a regular file with 0644.
					e.ExternalAttributes = (text.StartsWith ("#!") ? 0x81ed : 0x81a4) << 16;
					using (var w = new StreamWriter (e.Open ()))
						w.Write (text);
				}
			return ms.ToArray ();
		}

		/// <summary>
		/// The manifest has one Android SDK entry whose archive is /sdk.zip at the site root;
		/// asdkExtras is placed inside the Update element to add ABIs, an NDK or AVDs.
		/// </summary>
		string Manifest (string asdkExtras) => $@"<Updates><Update Selectable='false'>
  <Name>Android SDK</Name><GenericName>ASDK</GenericName><Version>r25</Version>
  <Url>{site}sdk.zip</Url><Platforms>25</Platforms>{asdkExtras}</Update></Updates>";

		/// <summary>
		/// Loads the manifest text into the shared InstallationState; Single throws unless exactly
		/// one Android item comes out of it.
		/// </summary>
		AndroidSoftwareItem Item (string manifest)
		{
			InstallationState.Instance.SetInstallationPath (manifest, force: true);
			return InstallationState.Instance.SoftwareItems.Values.OfType<AndroidSoftwareItem> ().Single ();
		}

		/// <summary>
		/// The catalogue gives archive names relative to /android/, and the revisions in each
		/// archive's source.properties match the catalogue, so a fresh read after installing finds
		/// nothing outdated.
		/// </summary>
		void Publish ()
		{
			files ["/sdk.zip"] = Zip (("android-sdk-macosx/tools/source.properties", "Pkg.Revision=25.2.5\n"), ("android-sdk-macosx/tools/android", Script),
				("android-sdk-macosx/tools/emulator", Script), ("android-sdk-macosx/tools/mksdcard", MkSdCard));
			files ["/android/sdk.xml"] = System.Text.Encoding.UTF8.GetBytes (@"<sdk><licenses><license id='android-sdk-license'>Terms</license></licenses>
  <platform-tools revision='25.0.3' license='android-sdk-license'><urls><url os='macosx'>pt.zip</url></urls></platform-tools>
  <platform api='25' version='7.1.1' revision='3' license='android-sdk-license'><urls><url>p25.zip</url></urls></platform>
  <system-image api='25' abi='x86' tag-id='default' revision='4' license='android-sdk-license'><urls><url>img.zip</url></urls></system-image>
  <system-image api='25' abi='x86_64' tag-id='default' revision='4' license='android-sdk-license'><urls><url>img64.zip</url></urls></system-image>
  <ndk release='13' release-tag='b' revision='13.1' license='android-sdk-license'><urls><url os='macosx'>ndk.zip</url></urls></ndk></sdk>");
			files ["/android/pt.zip"] = Zip (("platform-tools/source.properties", "Pkg.Revision=25.0.3\n"), ("platform-tools/adb", Script));
			files ["/android/p25.zip"] = Zip (("android-7.1.1/source.properties", "Pkg.Revision=3\nPlatform.Version=7.1.1\nAndroidVersion.ApiLevel=25\n"), ("android-7.1.1/android.jar", "jar"));
			files ["/android/img.zip"] = Zip (("x86/source.properties", "Pkg.Revision=4\nAndroidVersion.ApiLevel=25\nSystemImage.Abi=x86\nSystemImage.TagId=default\n"), ("x86/userdata.img", "data"), ("x86/system.img", "s"), ("x86/kernel-qemu", "k"), ("x86/ramdisk.img", "r"));
			files ["/android/img64.zip"] = Zip (("x86_64/source.properties", "Pkg.Revision=4\nAndroidVersion.ApiLevel=25\nSystemImage.Abi=x86_64\nSystemImage.TagId=default\n"), ("x86_64/userdata.img", "data64"), ("x86_64/system.img", "s"), ("x86_64/kernel-qemu", "k"), ("x86_64/ramdisk.img", "r"));
			files ["/android/ndk.zip"] = Zip (("android-ndk-r13b/source.properties", "Pkg.Revision = 13.1\n"), ("android-ndk-r13b/ndk-build", Script));
		}

		[Fact]
		public void SdkComponentsNdkAndAvdInstallIntoTheDefaultFolderAndAreCurrentNextTime ()
		{
			Publish ();
			// x86 is the default ABI. The NDK gets its own folder under the home. "Test AVD" asks
			// for a 1 MB SD card, and "Pair" lists both ABIs.
			const string extras = @"<DefaultABI>x86</DefaultABI><SystemImageABIs>x86,x86_64</SystemImageABIs><SystemImageTags>default</SystemImageTags>
  <NDK><Version>13</Version><VersionTag>b</VersionTag><TargetDir>~/Library/Developer/android-ndk</TargetDir></NDK>
  <AVD><Name>Test AVD</Name><BasePlatform>25</BasePlatform><SdCardSize>1</SdCardSize><SystemImageKinds>default</SystemImageKinds></AVD>
  <AVD><Name>Pair</Name><BasePlatform>25</BasePlatform><ABIs>x86,x86_64</ABIs><GPU>false</GPU></AVD>";
			AndroidSoftwareItem item = Item (Manifest (extras));

			Assert.True (item.NeedsUpdate ());
			Assert.False (item.IsInstalled);
			Assert.Equal ("Terms", item.License);
			DownloadService service = DownloadService.Instance;
			// The setter is set through reflection, so StartDownloads uses the singleton service
			// without running the manager's Start.
			typeof (TasksManager).GetProperty ("DownloadService").SetValue (TasksManager.Instance, service);
			// The item's archives have to be queued before StartDownloads; Install then uses them.
			item.EnqueueDownloads ();
			Assert.True (TasksManager.Instance.StartDownloads ());
			try {
				Assert.True (item.Install (1));
			} finally {
				// Stopping cancels the program-wide token; later tests get a fresh one.
				TasksManager.Instance.Stop ();
				var cts = new System.Threading.CancellationTokenSource ();
				typeof (InstallationState).GetProperty ("CancellationTokenSource").SetValue (InstallationState.Instance, cts);
				typeof (InstallationState).GetProperty ("CancellationToken").SetValue (InstallationState.Instance, cts.Token);
			}

			// The SDK folder is the archive's top folder, android-sdk-macosx, placed under
			// Library/Developer/Xamarin in the home.
			string home = Utilities.HomeDirectory, sdk = Path.Combine (home, "Library/Developer/Xamarin/android-sdk-macosx");
			foreach (string file in new[] { "tools/mksdcard", "platform-tools/adb", "platforms/android-25/android.jar", "system-images/android-25/default/x86/userdata.img" })
				Assert.True (File.Exists (Path.Combine (sdk, file)), file);
			Assert.True (File.Exists (Path.Combine (home, "Library/Developer/android-ndk/android-ndk-r13b/ndk-build")));
			// The space in "Test AVD" becomes an underscore in the folder name.
			string avd = Path.Combine (home, ".android/avd/Test_AVD.avd");
			// Only the x86 image has "data" as its userdata, so this shows the default ABI was
			// used for this AVD.
			Assert.Equal ("data", File.ReadAllText (Path.Combine (avd, "userdata.img")));
			Assert.Equal (1 << 20, new FileInfo (Path.Combine (avd, "sdcard.img")).Length);
			Assert.Contains ("image.sysdir.1=system-images/android-25/default/x86/", File.ReadAllLines (Path.Combine (avd, "config.ini")));
			// One AVD per ABI of an AVD listing two; an unset SD card size gets the default, and a false GPU stays off.
			Assert.Equal ("data64", File.ReadAllText (Path.Combine (home, ".android/avd/Pair_default_x86_64.avd/userdata.img")));
			// For each ABI, the name, tag and ABI are joined with underscores: Pair_default_x86
			// and Pair_default_x86_64.
			string[] pair = File.ReadAllLines (Path.Combine (home, ".android/avd/Pair_default_x86.avd/config.ini"));
			Assert.Contains ("sdcard.size=512M", pair);
			Assert.Contains ("hw.gpu.enabled=no", pair);

			// A new item from the same manifest only reads what is on disk, so it must find every
			// component current.
			AndroidSoftwareItem next = Item (Manifest (extras));
			Assert.False (next.NeedsUpdate ());
			Assert.True (next.IsInstalled);
		}

		[Fact]
		public void LinkCopiedOverADanglingLinkReplacesIt ()
		{
			// The Library/Developer folder is removed by Dispose, which also clears these links.
			string dir = Path.Combine (Utilities.HomeDirectory, "Library/Developer/links");
			Directory.CreateDirectory (dir);
			File.WriteAllText (Path.Combine (dir, "real"), "r");
			string source = Path.Combine (dir, "source"), target = Path.Combine (dir, "target");
			// Both links are relative; target points at a file that does not exist.
			File.CreateSymbolicLink (source, "real");
			File.CreateSymbolicLink (target, "gone");

			// If the dangling target were kept, its link text would still read "gone".
			Utilities.CopySpecialFile (source, target);
			Assert.Equal ("real", new FileInfo (target).LinkTarget);
		}

		[Fact]
		public void EntryWithoutAvdsOrNdkFolderIsDetected ()
		{
			Publish ();
			AndroidSoftwareItem item = Item (Manifest ("<NDK><Version>13</Version><VersionTag>b</VersionTag></NDK>"));

			// No AVD means no system image is wanted; an NDK without a folder is not looked for.
			Assert.True (item.NeedsUpdate ());
			// The NDK has no TargetDir and no AVD is listed, so neither the NDK nor any system
			// image is in the list. Only the SDK, platform-tools and platform archives remain, in
			// that order.
			Assert.Equal (new[] { site + "sdk.zip", site + "android/pt.zip", site + "android/p25.zip" }, item.AllDownloadURLs);
		}
	}
}
