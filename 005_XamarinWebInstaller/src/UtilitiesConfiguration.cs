/*
 * The platform side of the installer's utilities: where its cache, logs and first-run content
 * live, which product strings and embedded resources it uses, how it validates downloaded
 * archives, which software item types handle which manifest entries, and the file operations
 * that depend on the platform. Utilities reaches all of it through Utilities.Config; a platform
 * subclass (MacUtilitiesConfiguration) fills it in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Xamarin.Web.Installer
{
	public abstract class UtilitiesConfiguration
	{
		public abstract string ProductName { get; }
		public abstract List<Assembly> ResourceAssemblies { get; }
		public abstract string TemporaryDirectory { get; }
		public abstract string BaseTempSubdirectory { get; }
		public abstract OperatingSystemInfo OSInformation { get; }
		public abstract string LogFilesPath { get; }
		public abstract string LocalBasePath { get; }
		public abstract string FirstRunContentLocation { get; }

		public abstract string ManifestResourceNamespace { get; }
		public abstract string ManifestResourceName { get; }
		public abstract string ManifestDownloadRelativeURL { get; }
		public abstract string SizesResourceName { get; }
		public abstract string SizesDownloadRelativeURL { get; }
		/// <summary>
		/// Appended to "&lt;GenericName&gt;License[.&lt;culture&gt;]" to name a licence resource.
		/// </summary>
		public abstract string LicenseResourceExtension { get; }

		public abstract Installer.InstallationArchiveHandler ArchiveHandler { get; }

		public abstract IImageResourceProvider GetImageResourceProvider ();

		/// <summary>
		/// Adds the platform's own manifest generic names and their software item types to the
		/// table the installation state builds items from.
		/// </summary>
		public abstract void RegisterSoftwareItemHandlers (Dictionary<string, Type> handlers);

		/// <summary>
		/// Returns true when the file's type has a platform check, with isValid holding its
		/// verdict; false leaves the check to the caller.
		/// </summary>
		public abstract bool ValidateFile (string path, out bool isValid);

		public abstract bool IsFileExecutable (string binaryPath, string name = null, bool silent = false);
		public abstract void MakeFileExecutable (string binaryPath);

		/// <summary>
		/// Applies platform file attributes (on Unix, a permission mode) to a file.
		/// </summary>
		public abstract void SetFileAttributes (string filePath, int attributes);

		/// <summary>
		/// Special files are those the ordinary file copy cannot handle.
		/// </summary>
		public abstract bool IsSpecialFile (string filePath);
		public abstract void CopySpecialFile (string source, string target);

		/// <summary>
		/// Whether a file is there; a platform that knows symbolic links overrides this to follow
		/// them when asked.
		/// </summary>
		public virtual bool FileExists (string filePath, bool followSymlinks = true)
		{
			if (String.IsNullOrEmpty (filePath))
				return false;

			return File.Exists (filePath);
		}

		/// <summary>
		/// Called by a subclass's constructor before it sets up its product paths, so a product
		/// build can prepare its own settings first. The base has none to prepare.
		/// </summary>
		protected virtual void InitProduct ()
		{
		}
	}
}
