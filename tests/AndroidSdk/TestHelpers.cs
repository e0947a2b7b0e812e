// The host services the Android SDK installer is handed, as the tests give them: catalogue text
// by URL, archives by component name, a home folder and unzip into a folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

using Xamarin.Installer.Common;

namespace Tests.AndroidSdk
{
	class TestHelpers : IHelpers
	{
		public Dictionary<string, string> Documents = new Dictionary<string, string> ();
		public Dictionary<string, string> Downloads = new Dictionary<string, string> ();

		public TestHelpers (string home)
		{
			HomeDirectory = home;
		}

		public bool IsCaseSensitiveFileSystem => true;
		public string HomeDirectory { get; }

		public bool DownloadToString (Uri url, out string output) => Documents.TryGetValue (url.ToString (), out output);
		public ulong GetUrlContentLength (Uri url) => 0;
		public ulong GetAndroidComponentOnDiskSize (Uri url) => 0;
		public string GetPathForNamedDownload (string name) => Downloads.TryGetValue (name, out string path) ? path : null;
		public string GetRegistryKeyValue (string subKeyPath, string keyName, bool check64Node) => null;

		public string Unzip (string baseDirectory, string archivePath, string fileOwnerName = null)
		{
			ZipFile.ExtractToDirectory (archivePath, baseDirectory);
			return Directory.GetDirectories (baseDirectory) [0];
		}
	}
}
