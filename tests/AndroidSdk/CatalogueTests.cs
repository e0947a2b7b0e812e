/*
 * Checks how AndroidSDKInstaller turns an SDK catalogue and an SDK folder into components and
 * decides what is outdated, without any network. TestHelpers returns the catalogue text by URL,
 * and a per-test root holds the sdk folder and a home folder. A test first writes
 * source.properties files and core files into sdk with WriteProperties, then calls Discover.
 * Discover reads the catalogue and the folder and returns the instance for that path. The tests
 * then assert on component names, archive URLs and sizes, and on the Present and NeedsUpdate
 * flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

using Xamarin.Installer.AndroidSDK;
using Xunit;

namespace Tests.AndroidSdk
{
	[Collection ("Installer")]
	public class CatalogueTests : IDisposable
	{
		/// <summary>
		/// Nothing listens on port 1. TestHelpers answers from Documents by the URL string, so this
		/// URL only serves as a key.
		/// </summary>
		const string CatalogueUrl = "http://127.0.0.1:1/android/catalogue.xml";
		/// <summary>
		/// Tools has archives for two OSes, and the test expects the macosx one. The unknown
		/// element yields no component, so exactly five names result.
		/// </summary>
		const string Catalogue = @"<sdk>
  <licenses><license id='android-sdk-license'>Terms</license></licenses>
  <tools revision='25.2.5' license='android-sdk-license'>
    <urls><url os='macosx' size='10'>tools-mac.zip</url><url os='linux' size='11'>tools-linux.zip</url></urls>
  </tools>
  <platform-tools revision='25.0.3' license='android-sdk-license'>
    <urls><url os='macosx'>pt-mac.zip</url></urls>
  </platform-tools>
  <build-tool revision='25.0.2' license='android-sdk-license'><urls><url os='macosx'>bt-mac.zip</url></urls></build-tool>
  <platform api='25' version='7.1.1' revision='3' license='android-sdk-license'>
    <urls><url>platform-25.zip</url></urls>
  </platform>
  <system-image api='25' abi='x86' revision='4' license='android-sdk-license'><urls><url>sysimg-25-x86.zip</url></urls></system-image>
  <unknown-element/>
</sdk>";

		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own empty root, which
		/// Dispose deletes.
		/// </summary>
		readonly string root = Path.Combine (Path.GetTempPath (), "catalogue-tests-" + Guid.NewGuid ().ToString ("N"));
		readonly TestHelpers helpers;
		readonly AndroidSDKInstaller installer;
		readonly string sdk;

		public CatalogueTests ()
		{
			sdk = Path.Combine (root, "sdk");
			Directory.CreateDirectory (sdk);
			helpers = new TestHelpers (Path.Combine (root, "home"));
			helpers.Documents [CatalogueUrl] = Catalogue;
			installer = new AndroidSDKInstaller (helpers, true) { XamarinManifestURL = new Uri (CatalogueUrl) };
		}

		public void Dispose ()
		{
			Directory.Delete (root, true);
		}

		AndroidSdkInstance Discover ()
		{
			// Discover is given the expected tools version and the single SDK folder; FindInstance
			// then picks that folder's instance.
			Assert.True (installer.Discover ("25.2.5", new List<string> { sdk }));
			return installer.FindInstance (sdk);
		}

		/// <summary>
		/// Writes source.properties into the folder under sdk, plus each named file with the
		/// content "x"; these are the component's expected files.
		/// </summary>
		void WriteProperties (string folder, string text, params string[] files)
		{
			string dir = Path.Combine (sdk, folder);
			Directory.CreateDirectory (dir);
			File.WriteAllText (Path.Combine (dir, "source.properties"), text);
			foreach (string file in files)
				File.WriteAllText (Path.Combine (dir, file), "x");
		}

		[Fact]
		public void CatalogueBecomesComponentsWithArchivesForThisOS ()
		{
			AndroidSdkInstance instance = Discover ();

			// The system image name ends in "default" although the catalogue gives no tag-id.
			Assert.Equal (new[] { "android-25", "build-tools-25.0.2", "platform-tools", "sys-img-android-25-x86-default", "tools" },
				instance.Components.Select (c => c.Name).OrderBy (n => n, StringComparer.Ordinal));
			AndroidComponentBase tools = instance.Components.Single (c => c.Name == "tools");
			Assert.Equal ("http://127.0.0.1:1/android/tools-mac.zip", tools.FullArchiveURL.ToString ());
			// The size comes from the size attribute of the macosx url.
			Assert.Equal (10ul, tools.ArchiveSize);
			Assert.Equal ("http://127.0.0.1:1/android/platform-25.zip", instance.Components.Single (c => c.Name == "android-25").FullArchiveURL.ToString ());
			Assert.All (instance.Components, c => Assert.True (c.NeedsUpdate));
			Assert.True (instance.NeedsMainSDKUpdate);
			// All five components point at the same license id, and only one "Terms" is returned.
			Assert.Equal (new[] { "Terms" }, installer.GetLicenses (instance, new AndroidSDKInstaller.InstallationSet ()));
		}

		[Fact]
		public void InstalledSourcePropertiesDecideWhatIsOutdated ()
		{
			WriteProperties ("tools", "Pkg.Revision=25.2.5\n", "android", "mksdcard", "emulator");
			WriteProperties (Path.Combine ("platforms", "android-25"), "Pkg.Revision=3\nPlatform.Version=7.1.1\n", "android.jar");
			// A comment line and spaces around "=" are still read, and 25.0.1 is lower than the
			// catalogue's 25.0.3.
			WriteProperties ("platform-tools", "# comment\nPkg.Revision = 25.0.1\n", "adb");

			AndroidSdkInstance instance = Discover ();

			Assert.False (instance.NeedsMainSDKUpdate);
			Assert.Equal ("r25.2.5", instance.VersionString);
			AndroidComponentBase platform = instance.Components.Single (c => c.Name == "android-25");
			Assert.True (platform.Present);
			Assert.False (platform.NeedsUpdate);
			AndroidComponentBase platformTools = instance.Components.Single (c => c.Name == "platform-tools");
			Assert.True (platformTools.Present);
			Assert.True (platformTools.NeedsUpdate);
		}

		[Fact]
		public void OlderToolsWithAllCoreFilesNeedMainSdkUpdate ()
		{
			// The revision 25.2.3 is lower than the 25.2.5 in both the catalogue and the Discover
			// call.
			WriteProperties ("tools", "Pkg.Revision=25.2.3\n", "android", "mksdcard", "emulator");

			Assert.True (Discover ().NeedsMainSDKUpdate);
		}

		/// <summary>
		/// A revision below 4 needs an update; revision 4 is current; an ABI other than x86 needs
		/// an update even at a higher revision.
		/// </summary>
		[Theory]
		[InlineData ("x86", "3", true)]
		[InlineData ("x86", "4", false)]
		[InlineData ("armeabi-v7a", "5", true)]
		public void SystemImageOfAnotherAbiOrOlderRevisionNeedsUpdate (string abi, string revision, bool needsUpdate)
		{
			WriteProperties (Path.Combine ("system-images", "android-25", "default", "x86"), $"Pkg.Revision={revision}\nSystemImage.Abi={abi}\n",
				"kernel-qemu", "system.img", "ramdisk.img", "userdata.img");

			AndroidComponentBase image = Discover ().Components.Single (c => c.Name == "sys-img-android-25-x86-default");

			Assert.True (image.Present);
			Assert.Equal (needsUpdate, image.NeedsUpdate);
		}

		[Fact]
		public void DownloadItemsWithoutAnInstanceTakeOnlySystemImagesOfTheListedAbi ()
		{
			Discover ();
			// The catalogue offers only an x86 image, so asking for ARMv7a still brings the
			// platform but no sys-img item.
			var arm = new SystemImageSpec { ABI = AndroidSystemImageAbi.ARMV7a };
			var set = new AndroidSDKInstaller.InstallationSet { Platforms = new List<AndroidSDKInstaller.InstallationSetPlatform> {
				new AndroidSDKInstaller.InstallationSetPlatform { ApiLevel = "25", SystemImages = new List<SystemImageSpec> { arm } } } };

			IList<AndroidDownloadItem> items = installer.GetDownloadItems (set);

			Assert.Contains (items, i => i.Name == "android-25");
			Assert.DoesNotContain (items, i => i.Name.StartsWith ("sys-img", StringComparison.Ordinal));
		}

		[Fact]
		public void PresentComponentMissingItsFilesNeedsUpdate ()
		{
			// No android.jar is written, so the platform counts as present yet needing an update.
			WriteProperties (Path.Combine ("platforms", "android-25"), "Pkg.Revision=3\nPlatform.Version=7.1.1\n");

			AndroidComponentBase platform = Discover ().Components.Single (c => c.Name == "android-25");

			Assert.True (platform.Present);
			Assert.True (platform.NeedsUpdate);
		}
	}
}
