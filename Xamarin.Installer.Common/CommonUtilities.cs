/*
 * Process running and paths shared by the libraries, and the host services (Helpers) that the
 * Android SDK installer was given.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Xamarin.Installer.Common
{
	public static partial class CommonUtilities
	{
		public static IHelpers Helpers { get; set; }

		public static string RunCommand (string command, out int exitCode, params string[] args)
		{
			return RunCommand (null, command, out exitCode, args);
		}

		public static string RunCommand (string command, out int exitCode, bool quiet, params string[] args)
		{
			exitCode = 0;
			return RunCommand (null, command, ref exitCode, quiet, null, args);
		}

		public static string RunCommand (string command, out int exitCode, bool quiet, Action<ProcessStartInfo> configure, params string[] args)
		{
			exitCode = 0;
			return RunCommand (null, command, ref exitCode, quiet, configure, args);
		}

		public static string RunCommand (string workingDirectory, string command, out int exitCode, params string[] args)
		{
			exitCode = 0;
			return RunCommand (workingDirectory, command, ref exitCode, false, null, args);
		}

		/// <summary>
		/// Runs the command with the arguments, waits for it and returns what it wrote to standard
		/// output and standard error. A command that can't be started gives exit code -1 and null.
		/// Unless quiet, the command line and its exit code are logged.
		/// </summary>
		public static string RunCommand (string workingDirectory, string command, ref int exitCode, bool quiet, Action<ProcessStartInfo> configure, params string[] args)
		{
			var psi = new ProcessStartInfo (ResolveHostCommand (command)) {
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};
			if (!String.IsNullOrEmpty (workingDirectory))
				psi.WorkingDirectory = workingDirectory;
			if (args != null)
				foreach (string arg in args)
					psi.ArgumentList.Add (arg);
			configure?.Invoke (psi);

			if (!quiet)
				Logger.Debug ("Running: {0} {1}", command, String.Join (" ", psi.ArgumentList));
			var output = new StringBuilder ();
			try {
				using (Process process = Process.Start (psi)) {
					process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine (e.Data); };
					process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine (e.Data); };
					process.BeginOutputReadLine ();
					process.BeginErrorReadLine ();
					process.WaitForExit ();
					exitCode = process.ExitCode;
				}
			} catch (Exception ex) {
				Logger.Exception ("Failed to run {0}", ex, command);
				exitCode = -1;
				return null;
			}
			if (!quiet)
				Logger.Debug ("{0} exited with code {1}", command, exitCode);
			return output.ToString ();
		}

		/// <summary>
		/// The macOS programs the installer runs at fixed paths (e.g. /usr/sbin/installer) are looked
		/// up first under the folder that the XI_HOST_TOOLS environment variable names, where the
		/// stand-ins for them lie.
		/// </summary>
		public static string ResolveHostCommand (string command)
		{
			string tools = Environment.GetEnvironmentVariable ("XI_HOST_TOOLS");
			if (String.IsNullOrEmpty (tools) || String.IsNullOrEmpty (command) || !command.StartsWith ("/", StringComparison.Ordinal))
				return command;
			string standIn = tools.TrimEnd ('/') + command;
			return File.Exists (standIn) ? standIn : command;
		}

		/// <summary>
		/// Short (8.3) paths exist only on Windows; elsewhere the path is returned as it is.
		/// </summary>
		public static string GetShortPath (string path)
		{
			return path;
		}
	}
}
