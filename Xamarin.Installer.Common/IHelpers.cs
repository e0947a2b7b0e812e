/*
 * Host services the Android SDK installer library calls: downloads, unzip, the user's home, the
 * downloaded archive of a named component and installation sizes.
 */
using System;

namespace Xamarin.Installer.Common
{
	public interface IHelpers
	{
		bool IsCaseSensitiveFileSystem { get; }
		string HomeDirectory { get; }
		bool DownloadToString (Uri url, out string output);
		ulong GetUrlContentLength (Uri url);
		ulong GetAndroidComponentOnDiskSize (Uri url);
		string GetPathForNamedDownload (string name);
		string GetRegistryKeyValue (string subKeyPath, string keyName, bool check64Node);
		string Unzip (string baseDirectory, string archivePath, string fileOwnerName = null);
	}
}
