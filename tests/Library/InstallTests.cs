// Installing a downloaded package through the installer stand-in (stubs/mactools), into a host
// root under the tests' temporary home folder.
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.Globalization;
using System.IO;
using System.Linq;

using Xamarin.Web.Installer;
using Xunit;

namespace Tests.Library
{
	/// <summary>
	/// The LibraryHome fixture from the Installer collection is passed in through the constructor.
	/// </summary>
	[Collection ("Installer")]
	public class InstallTests
	{
		readonly LibraryHome home;

		public InstallTests (LibraryHome home)
		{
			this.home = home;
		}

		[Fact]
		public void PackageProgressIsReadTheSameWhateverTheNumberFormat ()
		{
			string root = Path.Combine (home.Root, "host"), pkg = Path.Combine (home.Root, "fw.pkg");
			Directory.CreateDirectory (Path.Combine (root, "src/Payload/Library"));
			File.WriteAllText (Path.Combine (root, "src/Payload/Library/fw.txt"), "fw");
			// The tar of src holds Payload/Library/fw.txt and is used as the package.
			TarFile.CreateFromDirectory (Path.Combine (root, "src"), pkg, false);
			var percentages = new List<double> ();
			var handler = new MacInstallationArchiveHandler ();
			handler.InstallationProgress += (s, e) => percentages.Add (e.Percentage);
			// A comma for the decimals and a dot between thousands, as in German.
			var comma = (CultureInfo) CultureInfo.InvariantCulture.Clone ();
			comma.NumberFormat.NumberDecimalSeparator = ",";
			comma.NumberFormat.NumberGroupSeparator = ".";
			CultureInfo culture = CultureInfo.CurrentCulture;
			// These variables point the handler at the stubs/mactools tools and at the host root;
			// the finally block clears them and puts back the culture.
			Environment.SetEnvironmentVariable ("XI_HOST_TOOLS", Path.Combine (Wizard.WizardRun.Repo, "stubs/mactools"));
			Environment.SetEnvironmentVariable ("XI_HOST_ROOT", root);
			try {
				CultureInfo.CurrentCulture = comma;
				handler.Install (pkg, true);
			} finally {
				CultureInfo.CurrentCulture = culture;
				Environment.SetEnvironmentVariable ("XI_HOST_TOOLS", null);
				Environment.SetEnvironmentVariable ("XI_HOST_ROOT", null);
			}

			Assert.Equal ("fw", File.ReadAllText (Path.Combine (root, "Library/fw.txt")));
			// Distinct keeps first-seen order, so the reported percentages must rise through
			// exactly these five values.
			Assert.Equal (new[] { 0.0, 5.0, 20.0, 80.0, 100.0 }, percentages.Distinct ());
		}
	}
}
