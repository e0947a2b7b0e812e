// The web-installer library keeps its state in singletons and reads its cache and log folders
// from the home folder once, so its tests share one collection whose home is a temp folder, set
// up as the program does (Utilities.Init), with the log writers stopped at the end.
using System;
using System.IO;
using System.Text;

using Xamarin.Web.Installer;
using Xunit;

namespace Tests.Library
{
	[CollectionDefinition ("Installer")]
	public class LibraryCollection : ICollectionFixture<LibraryHome>
	{
	}

	public sealed class LibraryHome : IDisposable
	{
		public readonly string Root = Path.Combine (Path.GetTempPath (), "library-tests-" + Guid.NewGuid ().ToString ("N"));

		public LibraryHome ()
		{
			Directory.CreateDirectory (Root);
			Environment.SetEnvironmentVariable ("HOME", Root);
			// The library takes the home folder from SpecialFolder.Personal, which .NET on Linux
			// reads as the XDG documents folder, empty when missing; pointing that at the home folder
			// gives the paths the library means, as the start script does.
			Environment.SetEnvironmentVariable ("XDG_DOCUMENTS_DIR", Root);
			Utilities.Init ();
		}

		public void Dispose ()
		{
			Log.QuitWriters ();
			Directory.Delete (Root, true);
		}
	}
}
