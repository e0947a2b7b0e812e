/*
 * Base class for installers that pass a downloaded archive to a handler chosen by the archive's
 * file extension. Subclasses supply the extension map. Install looks up the handler, runs it, and
 * wraps any failure other than an InstallException in an InstallException. Subclasses can raise
 * InstallationProgress through OnProgressUpdate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Xamarin.Web.Installer.Installer
{
	public abstract class InstallationArchiveHandler
	{
		/// <summary>
		/// Keys are matched against Path.GetExtension output, which includes the leading dot, e.g.
		/// ".zip".
		/// </summary>
		protected abstract Dictionary <string, Action <string, bool>> ExtensionHandlers { get; }

		public event EventHandler <InstallationProgressEventArgs> InstallationProgress;

		/// <summary>
		/// This action gets a chance to modify the `ProcessStartInfo` instance used to execute installation commands.
		/// For example, a handler may redirect stderr/stdout to surface installer errors to the user.
		/// </summary>
		public Action <ProcessStartInfo, string, bool> ProcessCommandArguments { get; set; }
		
		public void Install (string path, bool needsPrivileges)
		{
			if (String.IsNullOrEmpty (path))
				throw new ArgumentNullException (path);

			string extension = Path.GetExtension (path);
			Dictionary <string, Action <string, bool>> handlers = ExtensionHandlers;
			if (handlers == null)
				throw new InvalidOperationException ("Internal: no installation archive handlers defined.");

			// A missing key and a key mapped to null both end as an unknown archive type.
			if (!handlers.TryGetValue (extension, out Action <string, bool> installAction) || installAction == null)
				throw new InstallException (String.Format ("Unknown installation archive type '{0}'", extension));
			try {
				installAction (path, needsPrivileges);
			} catch (InstallException) {
				throw;
			} catch (Exception ex) {
				throw new InstallException (String.Format ("Installation of archive '{0}' failed with exception.", path), ex);
			} finally {
				// The command hook is cleared after every install, whether it succeeds or fails,
				// so it must be set again before each call to Install.
				ProcessCommandArguments = null;
			}
		}

		protected virtual void OnProgressUpdate (InstallationProgressEventArgs args)
		{
			// Listener exceptions are logged and swallowed, so a faulty progress handler does not
			// abort the installation.
			if (args == null || InstallationProgress == null)
				return;

			try {
				InstallationProgress (this, args);
			} catch (Exception ex) {
				Log.Exception ("Installation progress update handler threw an exception.", ex);
			}
		}
	}
}
