/*
 * Loads small XML manifests into the shared InstallationState singleton and checks what comes out:
 * the UpdateInfo list, the software items built from it, and the installation instructions
 * rendered for them. Each test hands the manifest text to SetInstallationPath with force and then
 * reads UpdateList, SoftwareItems or the renderer's output. The manifest is parsed when UpdateList
 * is read, so a bad value fails that read rather than the SetInstallationPath call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using Xamarin.Installer.AndroidSDK;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;
using Xunit;

namespace Tests.Library
{
	/// <summary>
	/// Tests in one xUnit collection never run in parallel, so the classes that share the singleton
	/// take turns.
	/// </summary>
	[Collection ("Installer")]
	public class ManifestTests
	{
		/// <summary>
		/// The first Update carries every attribute and child the first test reads, including a
		/// bogus operator and an unparsable version. The IDE entry has a File, and New IDE disables
		/// the MONO entry.
		/// </summary>
		const string Manifest = @"<Manifest>
  <Update Selectable='true' SelectedByDefault='false' UIOrder='3'>
    <Name>Android tools</Name><GenericName>Tools</GenericName><Version>1.2</Version>
    <Url>http://h/tools.zip</Url><Url architecture='32'>http://h/tools-32.zip</Url><Url architecture='64'>http://h/tools-64.zip</Url>
    <AdditionalDownloads><Url quiet='true' id='docs' kind='pdf'>http://h/docs.zip</Url></AdditionalDownloads>
    <IncompatibleVersions><lt>1.0</lt><eq>1.5.2</eq><bogus>2.0</bogus><gt>x</gt></IncompatibleVersions>
    <SystemImageABIs downloadAll='true'>x86, armv7a</SystemImageABIs><SystemImageTags>google_apis,default</SystemImageTags>
    <Channel>beta</Channel>
  </Update>
  <Update><Name>Old IDE</Name><GenericName>MonoDevelop</GenericName><File>ide.dmg</File><Url>http://h/ide.dmg</Url></Update>
  <Update><Name>Framework</Name><GenericName>MONO</GenericName><Url>http://h/mono.pkg</Url></Update>
  <Update><Name>New IDE</Name><GenericName>NewIDE</GenericName><Disables>MONO</Disables></Update>
</Manifest>";

		[Fact]
		public void ManifestBecomesUpdatesAndSoftwareItems ()
		{
			InstallationState state = InstallationState.Instance;
			// Force makes the singleton take this manifest in place of whatever an earlier test
			// left in it.
			state.SetInstallationPath (Manifest, force: true);

			List<UpdateInfo> updates = state.UpdateList;
			Assert.Equal (new[] { "Android tools", "Old IDE", "Framework", "New IDE" }, updates.Select (u => u.Name));
			// ManifestIndex counts from 1 in document order.
			Assert.Equal (new uint[] { 1, 2, 3, 4 }, updates.Select (u => u.ManifestIndex));

			UpdateInfo tools = updates [0];
			Assert.True (tools.IsSelectable);
			Assert.False (tools.SelectedByDefault);
			Assert.Equal (3, tools.UIOrder);
			// The plain Url and the architecture 32 and 64 Urls each fill a separate property.
			Assert.Equal (("http://h/tools.zip", "http://h/tools-32.zip", "http://h/tools-64.zip"), (tools.Url, tools.Url32Bit, tools.Url64Bit));
			Assert.True (tools.NeedsDownload);
			Assert.False (tools.IsExternal);
			AdditionalUrl docs = Assert.Single (tools.AdditionalUrls);
			Assert.Equal (("docs", "http://h/docs.zip", true), (docs.Id, docs.Url, docs.Quiet));
			// The extra kind='pdf' attribute, beside quiet and id, becomes the only Data entry.
			Assert.Equal ("pdf", Assert.Single (docs.Data).Value);
			// Channel is read through dynamic, so the property is found at run time on the
			// object's actual type.
			Assert.Equal ("beta", (string) ((dynamic) tools).Channel);

			VersionMatcherCases (tools);
			Assert.True (tools.SystemImageOptions.DownloadAllABIs);
			// The space after the comma in "x86, armv7a" still yields two ABIs.
			Assert.Equal (new[] { AndroidSystemImageAbi.X86, AndroidSystemImageAbi.ARMV7a }, tools.SystemImageOptions.ABIs);
			Assert.Equal (new[] { "google_apis", "default" }, tools.SystemImageOptions.Tags);

			// A local file wins over the URL, and its extension decides whether it is handled outside.
			UpdateInfo ide = updates [1];
			Assert.Null (ide.Url);
			Assert.False (ide.NeedsDownload);
			Assert.True (ide.IsExternal);

			// Items get the handler type registered for their generic name; the disabled one is dropped.
			Assert.Equal (new[] { typeof (GenericSoftwareItem), typeof (MonoDevelopSoftwareItem), typeof (GenericSoftwareItem) },
				state.SoftwareItems.OrderBy (kv => kv.Key.ManifestIndex).Select (kv => kv.Value.GetType ()));
			Assert.True (state.ItemsLoaded);
			// The disabled MONO entry has no item, so the lookup returns null.
			Assert.Null (state.GetSoftwareItemByGenericName ("MONO"));
			// The lookup ignores the spaces around the generic name.
			Assert.Equal ("Old IDE", state.GetSoftwareItemByGenericName (" MonoDevelop ").Name);
		}

		static void VersionMatcherCases (UpdateInfo info)
		{
			// lt 1.0 and eq 1.5.2 are kept; the unknown operator and the unparsable version are skipped.
			Assert.True (info.IncompatibleVersions.Matches (new Version (0, 9)));
			Assert.True (info.IncompatibleVersions.Matches (new Version (1, 5, 2)));
			// 1.2 lies above the lt 1.0 bound and differs from 1.5.2, so neither kept rule
			// matches.
			Assert.False (info.IncompatibleVersions.Matches (new Version (1, 2)));
			// 2.0 could match only the dropped bogus rule, so false shows that rule was skipped.
			Assert.False (info.IncompatibleVersions.Matches (new Version (2, 0)));
		}

		[Fact]
		public void UnknownSystemImageAbiStopsReadingTheManifest ()
		{
			InstallationState state = InstallationState.Instance;
			state.SetInstallationPath ("<Manifest><Update><Name>Emulator</Name><SystemImageABIs>x86,sparc</SystemImageABIs></Update></Manifest>", force: true);

			// Only the UpdateList read is wrapped, which shows the bad ABI throws while the
			// entries are read, not when the manifest is set.
			var ex = Assert.Throws<InvalidOperationException> (() => state.UpdateList);
			Assert.Contains ("'sparc'", ex.Message);
			// After the failed read, no items count as loaded.
			Assert.False (state.ItemsLoaded);
		}

		[Fact]
		public void InstructionsWithoutALanguageServeOthersAndListsGoOnAfterANestedOne ()
		{
			InstallationState state = InstallationState.Instance;
			state.SetInstallationPath (@"<Manifest><Update><Name>Docs</Name>
  <ManualInstructions lang='de'>Deutsch</ManualInstructions>
  <ManualInstructions>Default<List><ListItem>outer<List><ListItem>inner</ListItem></List></ListItem><ListItem>after</ListItem></List></ManualInstructions>
</Update></Manifest>", force: true);
			var html = new StringWriter ();
			CultureInfo ui = CultureInfo.CurrentUICulture;
			try {
				// No instructions are marked fr, so the French UI culture should get the
				// unlabelled ones. The finally block restores the culture for later tests.
				CultureInfo.CurrentUICulture = new CultureInfo ("fr-FR");
				Assert.True (new InstallationDocsRenderer ().Render (state.SoftwareItems.Values.ToList (), html));
			} finally {
				CultureInfo.CurrentUICulture = ui;
			}

			Assert.DoesNotContain ("Deutsch", html.ToString ());
			// The pattern also checks the order: "after" must still render as an item once the
			// nested list closes. (?s:.*) lets the match run across newlines.
			Assert.Matches ("Default(?s:.*)<li>outer(?s:.*)<li>inner(?s:.*)<li>after", html.ToString ());
		}
	}
}
