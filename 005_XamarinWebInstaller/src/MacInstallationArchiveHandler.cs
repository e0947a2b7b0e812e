/*
 * Installs a downloaded archive according to its extension. A .dmg is attached with hdiutil, its
 * single installable top-level entry is installed, and the image is detached afterwards. A .pkg or
 * .mpkg is run through the system installer, and its output lines become progress events. An .app
 * bundle is copied into /Applications after any existing copy is moved to a backup name. Every
 * external command goes through Run, which passes the auth field by reference, so one
 * authorization is shared by all commands this handler runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Mono.Unix.Native;

using MonoDevelop.MacInterop;

using Xamarin.Installer.Common;
using Xamarin.MacDev;

namespace Xamarin.Web.Installer
{
	public class MacInstallationArchiveHandler : Installer.InstallationArchiveHandler
	{
		/// <summary>
		/// Maps an archive extension to its install routine. Keys are compared ordinally, so case
		/// matters here, unlike in GetFileToInstall, which lowercases.
		/// </summary>
		Dictionary <string, Action <string, bool>> handlers;
		/// <summary>
		/// Authorization handed by reference to every command in Run; it can be preset or read back
		/// through AuthServices.
		/// </summary>
		AuthorizationServices              auth;

		public MacInstallationArchiveHandler ()
		{
			handlers = new Dictionary <string, Action <string, bool>> (StringComparer.Ordinal) {
				{ ".dmg", InstallDmg},
				{ ".app", InstallApp},
				{ ".pkg", InstallPkg},
				{ ".mpkg", InstallPkg},
			};
		}
		
		public AuthorizationServices AuthServices {
			get { return auth; }
			set { auth = value; }
		}

		protected override Dictionary <string, Action <string, bool>> ExtensionHandlers {
			get { return handlers; }
		}
		
		/// <summary>
		/// Scans only the top level of the mounted image. Extensions are lowercased, so "Setup.PKG"
		/// matches and comes back as ".pkg", which the switch in InstallDmg depends on. More than
		/// one installable entry throws; no entry returns null and leaves extension null.
		/// </summary>
		string GetFileToInstall (string mountPoint, string dmg, out string extension)
		{
			string installerPath = null;
			extension = null;
			foreach (string path in Directory.EnumerateFileSystemEntries (mountPoint)) {
				string ext = Path.GetExtension (path).ToLower ();
				switch (ext) {
				case ".pkg":
				case ".app":
				case ".mpkg":
					if (!String.IsNullOrEmpty (installerPath))
						throw new InstallException (String.Format ("Multiple installable files in DMG '{0}'", dmg));
					installerPath = path;
					extension = ext;
					break;
				}
			}

			return installerPath;
		}

		/// <summary>
		/// Attaches the image under a random directory in /tmp without showing it in Finder and
		/// returns hdiutil's plist output, which InstallDmg parses for the mount point. A nonzero
		/// exit throws.
		/// </summary>
		string MountDmg (string path)
		{
			int exitCode;
			string output = CommonUtilities.RunCommand ("/usr/bin/hdiutil", out exitCode, "attach", path, "-mountrandom", "/tmp", "-nobrowse", "-plist");
			if (exitCode != 0)
				throw new InstallException (String.Format ("Failed to attach DMG image '{0}'. Error code {1}.", path, exitCode));
			return output;
		}
		
		/// <summary>
		/// Detaches the image only if the mount point still exists. Failures are logged and never
		/// thrown, so a failed detach does not fail or mask the install.
		/// </summary>
		void UnmountDmg (string mountpoint)
		{
			if (String.IsNullOrEmpty (mountpoint) || !Directory.Exists (mountpoint))
				return;

			int    exitCode;
			string output = CommonUtilities.RunCommand ("/usr/bin/hdiutil", out exitCode, "detach", mountpoint);
			if (exitCode != 0) {
				// Failure is not TOO bad, but quench the exception
				Log.Error ("Failed to unmount DMG. The installation will not be interrupted.");
				if (!String.IsNullOrEmpty (output)) {
					Log.Info ("hdiutil output:");
					Log.Info (output);
				}
			}
		}

		void InstallDmg (string path, bool needsPrivileges)
		{
			if (String.IsNullOrEmpty (path))
				throw new ArgumentNullException ("path");
			
			if (!Utilities.FileExists (path))
				throw new InstallException (String.Format ("DMG image '{0}' does not exist.", path));

			// Stays null until a mount point is read from the plist, so the finally block skips
			// detaching when mounting failed.
			string mountpoint = null;

			try {
				string      dmgAttachOut = MountDmg (path);
				PDictionary dmgData;
				PArray      entities = null;
				
				if (String.IsNullOrEmpty (dmgAttachOut))
					throw new InstallException (String.Format ("Failed to read hdiutil output while mounting {0}.", path));

				// The plist root should hold a "system-entities" array; an unparsable plist and a
				// missing array both end in the format exception below.
				if (Utilities.LoadPlistFromXml (dmgAttachOut, out dmgData))
					dmgData.TryGetValue<PArray> ("system-entities", out entities);

				if (entities == null)
					throw new InstallException (String.Format ("Unexpected hdutil output format while mounting {0}.", path));

				// Takes the first entity that has a "mount-point" string; entities that are not
				// dictionaries, or that lack one, are skipped.
				foreach (PObject o in entities) {
					var entry = o as PDictionary;
					if (entry == null)
						continue;

					PString mountPointStr;
					if (!entry.TryGetValue<PString> ("mount-point", out mountPointStr) || mountPointStr == null)
						continue;

					mountpoint = mountPointStr.Value;
					break;
				}

				if (String.IsNullOrEmpty (mountpoint))
					throw new InstallException ("Failed to obtain DMG image mount point.");

				if (!Directory.Exists (mountpoint))
					throw new InstallException (String.Format ("DMG image mount point '{0}' does not exist.", mountpoint));
				
				string ext;
				string installerPath = GetFileToInstall (mountpoint, path, out ext);

				if (String.IsNullOrEmpty (installerPath))
					throw new InstallException (String.Format ("Installation of '{0}' failed - no installer file inside the image.", path));

				// The content of the image is installed with the same privilege flag that was
				// given for the image itself.
				switch (ext) {
				case ".pkg":
				case ".mpkg":
					InstallPkg (installerPath, needsPrivileges);
					break;
					
				case ".app":
					InstallApp (installerPath, needsPrivileges);
					break;
					
				default:
					throw new InvalidOperationException (String.Format ("Internal error: unsupported installer extension '{0}'", ext));
				}
			} finally {
				// Detach errors are logged and dropped, so they never replace an exception thrown
				// by the install steps above.
				try {
					UnmountDmg (mountpoint);
				} catch (Exception ex) {
					Log.Exception ("WARNING: failed to unmount DMG.", ex);
				}
			}
		}

		void InstallPkg (string path, bool needsPrivileges)
		{
			if (String.IsNullOrEmpty (path))
				throw new ArgumentNullException ("path");
			
			// One progress object is reused for the whole run; the line handler compares each line
			// against it, so events fire only on change.
			var progressState = new Installer.InstallationProgressEventArgs {
				Percentage = 0.0,
				Message = String.Empty
			};

			bool success = false;
			int exitCode;
			string output;
			bool pkgCopied = false;

			if (Directory.Exists (path)) {
				// It's a _single_ directory, which means this is a preinstalled pkg.
				// In order to install, we need to copy it to a temp dir and execute
				// the installer from there
				string checkPath = Path.Combine (path, "Contents", "Resources", "InstallationCheck");
				// Only directory packages with an executable InstallationCheck are checked and
				// copied; other directory packages are installed in place. A nonzero exit from the
				// check logs its output and aborts.
				if (Utilities.IsFileExecutable (checkPath)) {
					output = CommonUtilities.RunCommand (checkPath, out exitCode);
					if (exitCode != 0) {
						Log.Info ("Activation failed. Error code: {0}", exitCode);
						if (!String.IsNullOrEmpty (output)) {
							Log.Info ("Activation output start");
							Log.Info (output);
							Log.Info ("Activation output end");
						}
						throw new InstallException ("Activation failed");
					}

					string pkgName = Path.GetFileName (path);
					string tempDir = Path.Combine (Utilities.BaseTempDirectory, "packages");
					string pkgDir = Path.Combine (tempDir, pkgName);

					try {
						// If a leftover copy cannot be deleted, a random hex-named directory (from
						// 10000 up) under the same packages directory is used instead.
						if (Directory.Exists (pkgDir) && !Utilities.DeleteDirectoryRecursively (pkgDir))
							pkgDir = Path.Combine (tempDir, new Random ().Next (10000, Int32.MaxValue).ToString ("x"));
					
						Utilities.CopyDirectory (path, pkgDir);
						// The check script and its .strings file are deleted from the copy only;
						// the original bundle is left untouched.
						checkPath = Path.Combine (pkgDir, "Contents", "Resources", "InstallationCheck");
						if (Utilities.FileExists (checkPath))
							File.Delete (checkPath);

						checkPath += ".strings";
						if (Utilities.FileExists (checkPath))
							File.Delete (checkPath);

						// From here on, path names the copy, so both the installer and the finally
						// cleanup use it. pkgCopied limits the deletion to that copy.
						path = pkgDir;
						pkgCopied = true;
					} catch {
						if (Directory.Exists (pkgDir))
							Utilities.DeleteDirectoryRecursively (pkgDir);
						throw;
					}
				}
			}

			try {
				// Parses each line of installer -verboseR output. "installer:%42.5" gives a
				// percentage of 42.5, since the prefix is 11 characters. "installer:PHASE:" (16
				// characters) and "installer:STATUS:" (17) give a message. A phase saying the
				// software was successfully installed, or any line mentioning a successful
				// upgrade, sets success.
				output = Run (new Action <string, Installer.InstallationProgressEventArgs> ((line, state) => {
					if (String.IsNullOrEmpty (line))
						return;

					string message = null;
					double percentage = 0.0;

					if (line.StartsWith ("installer:%", StringComparison.OrdinalIgnoreCase)) {
						if (!Double.TryParse (line.Substring (11), NumberStyles.Float, CultureInfo.InvariantCulture, out percentage))
							Log.Info ("Installer passed unexpected percentage string: {0}", line);
					} else if (line.StartsWith ("installer:PHASE:", StringComparison.Ordinal)) {
						message = line.Substring (16).Trim ();
						if (message.IndexOf ("software was successfully installed", StringComparison.OrdinalIgnoreCase) >= 0)
							success = true;
					} else if (line.IndexOf ("upgrade was successful", StringComparison.OrdinalIgnoreCase) >= 0) {
						success = true;
					} else if (line.StartsWith ("installer:STATUS:", StringComparison.OrdinalIgnoreCase)) {
						if (line.Length > 17)
							message = line.Substring (17).Trim ();
					}

					// Progress only rises: with state at 40, a later 35 is ignored, while a new
					// message text alone still raises an event.
					bool update = false;
					if (message != null && String.Compare (message, state.Message, StringComparison.Ordinal) != 0) {
						state.Message = message;
						update = true;
					}

					if (percentage > state.Percentage) {
						state.Percentage = percentage;
						update = true;
					}

					if (update)
						OnProgressUpdate (state);

				}), progressState, needsPrivileges, out exitCode, "/usr/sbin/installer", "-pkg", path, "-target", "/", "-verboseR");

				Log.Debug ("Installer finished with{0} success. Exit code was {1}", success ? String.Empty : "out", exitCode);
				// An exit code of Int32.MinValue skips these checks, so the parsed success flag
				// alone decides the result.
				if (exitCode != Int32.MinValue) {
					if (exitCode != 0) {
						if (!String.IsNullOrEmpty (output)) {
							Log.Info ("installer output start");
							Log.Info (output);
							Log.Info ("installer output end");
						}
						throw new InstallException (String.Format ("Installer exited with error code {0}", exitCode));
					} else if (!success && exitCode == 0) {
						Log.Warning ("Possible problem with parsing installer output. Command completed successfully.");
						success = true;
					}
				}

				if (!success)
					throw new InstallException (String.Format ("Installation of '{0}' failed.", path));
			} finally {
				// Deletes only the temp copy; when no copy was made, pkgCopied is false and the
				// original at path is kept.
				if (pkgCopied && !String.IsNullOrEmpty (path) && Directory.Exists (path))
					Utilities.DeleteDirectoryRecursively (path);
			}
		}

		void InstallApp (string path, bool needsPrivileges)
		{
			if (String.IsNullOrEmpty (path))
				throw new ArgumentNullException ("path");

			const string applicationsParentDirectory = @"/Applications";
			string applicationBaseName = System.IO.Path.GetFileName (path);
			string targetApplicationPath = System.IO.Path.Combine (applicationsParentDirectory, applicationBaseName);
			bool applicationsDirectoryWritable = IsPathWritable (applicationsParentDirectory);
			// The real user and group of this process, read before any elevated command, become
			// the owner of the bundle after an elevated copy.
			uint uid = Syscall.getuid ();
			uint gid = Syscall.getgid ();

			Log.Debug ("Path {0} writable? {1}", applicationsParentDirectory, applicationsDirectoryWritable);

			// An upgrade first moves the existing bundle aside, and the writability of the parent
			// decides whether that move needs privileges. Only a bundle still in place (no backup
			// name was free) that this process cannot write makes the copy below run elevated.
			if (Directory.Exists (targetApplicationPath)) {
				// Upgrade process - rename existing bundle to the backup name
				MakeDirectoryBackup (targetApplicationPath, FindApplicationBackupDirectoryName (applicationsParentDirectory, applicationBaseName), applicationsDirectoryWritable);
				if (Directory.Exists (targetApplicationPath) && !IsPathWritable (targetApplicationPath))
					applicationsDirectoryWritable = false;
			}
			
			int exitCode;
			// Elevation is used when the caller asks for it or when the destination cannot be
			// written by this process.
			bool copyPrivileges = needsPrivileges || !applicationsDirectoryWritable;
		
			Log.Debug ("Installing application{0}", copyPrivileges ? " with privilege elevation." : String.Empty);
			// cp -r with /Applications as the destination places the bundle at
			// targetApplicationPath under its own name.
			string output = Run (null, path, copyPrivileges, out exitCode, "/bin/cp", "-r", path, applicationsParentDirectory);
			if (exitCode != 0) {
				if (!String.IsNullOrEmpty (output)) {
					Log.Debug ("cp output:");
					Log.Debug (output);
				}
				throw new InstallException ("Failed to copy application directory to its destination.");
			}

			// A copy made without elevation already belongs to the current user, so no chown is
			// needed.
			if (!copyPrivileges)
				return;

			Log.Debug ("Chowning directory {0} to {1}:{2}", targetApplicationPath, uid, gid);
			
			output = Run (null, targetApplicationPath, true, out exitCode, "/usr/sbin/chown", "-R", uid + ":" + gid, targetApplicationPath);
			if (exitCode != 0) {
				if (!String.IsNullOrEmpty (output)) {
					Log.Debug ("chown output:");
					Log.Debug (output);
				}
				throw new InstallException ("Failed to change ownersip of application directory to the current user");
			}
		}

		/// <summary>
		/// Moves source to target directly when the parent is writable, and otherwise through an
		/// elevated mv -f. A null target, which FindApplicationBackupDirectoryName returns when it
		/// finds no free name, skips the backup without error.
		/// </summary>
		void MakeDirectoryBackup (string source, string target, bool parentWritable)
		{
			if (String.IsNullOrEmpty (target))
				return;

			Log.Debug ("Existing app will be backed up in '{0}'", target);
			if (parentWritable) {
				Utilities.MoveDirectory (source, target);
			} else {
				Log.Debug ("Making backup of application with privilege elevation.");
				int exitCode;
				string output = Run (null, source, true, out exitCode, "/bin/mv", "-f", source, target);
				if (exitCode != 0) {
					if (!String.IsNullOrEmpty (output)) {
						Log.Debug ("mv output:");
						Log.Debug (output);
					}
					throw new InstallException ("Failed to create backup of previous version of the application.");
				}
			}
		}

		/// <summary>
		/// Tests writability by creating and deleting a randomly named file in the directory. A
		/// missing directory or any write exception returns false, and the finally block removes
		/// the probe file on that path too.
		/// </summary>
		bool IsPathWritable (string path)
		{
			if (!Directory.Exists (path))
				return false;
			
			string testFile = Path.Combine (path, ".xamarinMacInstallerWriteTest." + new Random ().Next ().ToString ("x"));
			try {
				File.WriteAllText (testFile, "write test");
			} catch {
				return false;
			} finally {
				if (Utilities.FileExists (testFile)) {
					try {
						File.Delete (testFile);
					} catch {
						// Ignore - log spam if logged
					}
				}
			}
			return true;
		}
		
		/// <summary>
		/// For "Foo.app" it tries "Foo (old).app", then "Foo (old 0).app" through "Foo (old
		/// 19).app", and returns the first that does not exist. After those 21 candidates it logs
		/// an error and returns null.
		/// </summary>
		string FindApplicationBackupDirectoryName (string parentPath, string appName)
		{
			string baseName = Path.GetFileNameWithoutExtension (appName);
			string backupPath = Path.Combine (parentPath, baseName + " (old).app");
		
			if (!Directory.Exists (backupPath))
				return backupPath;

			// Too bad, old app exists. Find a free backup name.
			for (int i = 0; i < 20; i++) {
				backupPath = Path.Combine (parentPath, baseName + " (old " + i + ").app");
				if (!Directory.Exists (backupPath))
					return backupPath;
			}

			// Nothing can be done - log spam will ensue, but we should
			// never get into this situation in practice.
			Log.Error ("Unable to make backup of application '{0}' - too many old versions are present.", appName);			
			return null;
		}

		/// <summary>
		/// Because auth is passed by ref, any authorization that RunWithPrivileges assigns stays on
		/// this handler for the next command.
		/// </summary>
		string Run <T> (Action <string, T> lineProcessor, T state, bool needsPrivileges, out int exitCode, string command, params string[] args)
		{
			return Utilities.RunWithPrivileges <T> (lineProcessor, state, needsPrivileges, ref auth, out exitCode, command, args);
		}
	}
}
