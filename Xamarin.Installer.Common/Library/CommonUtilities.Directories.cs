/*
 * Directory tree operations shared by the libraries: recursive delete, copy and move.
 */
using System;
using System.IO;

namespace Xamarin.Installer.Common
{
	public static partial class CommonUtilities
	{
		/// <summary>
		/// Deletes the directory and everything below it. A missing directory counts as deleted.
		/// A failure is logged and gives false, or is thrown when throwOnError is set.
		/// </summary>
		public static bool DeleteDirectoryRecursively (string path, bool throwOnError = false)
		{
			if (String.IsNullOrEmpty (path) || !Directory.Exists (path))
				return true;

			try {
				// Read-only entries would stop the delete, so they are made writable first.
				foreach (string file in Directory.EnumerateFiles (path, "*", SearchOption.AllDirectories)) {
					var fi = new FileInfo (file);
					if (fi.LinkTarget == null && fi.IsReadOnly)
						fi.IsReadOnly = false;
				}
				Directory.Delete (path, true);
				return true;
			} catch (Exception ex) {
				Logger.Exception ("Failed to delete directory '{0}'", ex, path);
				if (throwOnError)
					throw;
				return false;
			}
		}

		/// <summary>
		/// Copies the contents of the source directory into the destination, creating it and its
		/// subdirectories as needed. Existing files are replaced only when overwrite is set;
		/// otherwise copying onto one throws IOException. Symbolic links are copied as links.
		/// </summary>
		public static void CopyDirectory (string sourceDirName, string destDirName, bool overwrite = false)
		{
			if (String.IsNullOrEmpty (sourceDirName))
				throw new ArgumentNullException (nameof (sourceDirName));
			if (String.IsNullOrEmpty (destDirName))
				throw new ArgumentNullException (nameof (destDirName));

			var source = new DirectoryInfo (sourceDirName);
			if (!source.Exists)
				throw new DirectoryNotFoundException (String.Format ("Source directory '{0}' does not exist.", sourceDirName));

			Directory.CreateDirectory (destDirName);
			foreach (FileSystemInfo entry in source.EnumerateFileSystemInfos ()) {
				string target = Path.Combine (destDirName, entry.Name);
				if (entry.LinkTarget != null) {
					if (File.Exists (target) || Directory.Exists (target)) {
						if (!overwrite)
							throw new IOException (String.Format ("'{0}' already exists.", target));
						DeleteEntry (target);
					}
					if (entry is DirectoryInfo)
						Directory.CreateSymbolicLink (target, entry.LinkTarget);
					else
						File.CreateSymbolicLink (target, entry.LinkTarget);
				} else if (entry is DirectoryInfo) {
					CopyDirectory (entry.FullName, target, overwrite);
				} else {
					((FileInfo) entry).CopyTo (target, overwrite);
				}
			}
		}

		/// <summary>
		/// Moves (or, with move false, copies) the source directory's contents into the
		/// destination; with createSourceDirRootAtDestination the source directory itself is
		/// placed inside the destination. A plain rename is tried first when the target doesn't
		/// exist yet, and a copy followed by deleting the source otherwise.
		/// </summary>
		public static void MoveDirectory (string sourceDirName, string destDirName, bool move = true, bool overwrite = false, bool createSourceDirRootAtDestination = false)
		{
			if (String.IsNullOrEmpty (sourceDirName))
				throw new ArgumentNullException (nameof (sourceDirName));
			if (String.IsNullOrEmpty (destDirName))
				throw new ArgumentNullException (nameof (destDirName));

			string target = destDirName;
			if (createSourceDirRootAtDestination)
				target = Path.Combine (destDirName, Path.GetFileName (Path.TrimEndingDirectorySeparator (sourceDirName)));

			if (move && !Directory.Exists (target) && !File.Exists (target)) {
				string parent = Path.GetDirectoryName (Path.GetFullPath (target));
				if (!String.IsNullOrEmpty (parent))
					Directory.CreateDirectory (parent);
				try {
					Directory.Move (sourceDirName, target);
					return;
				} catch (IOException) {
					// Different file systems: fall back to copying.
				}
			}

			CopyDirectory (sourceDirName, target, overwrite);
			if (move)
				DeleteDirectoryRecursively (sourceDirName, true);
		}

		static void DeleteEntry (string path)
		{
			var fi = new FileInfo (path);
			if (fi.LinkTarget != null || fi.Exists)
				fi.Delete ();
			else if (Directory.Exists (path))
				Directory.Delete (path, true);
		}
	}
}
