/*
 * Stand-in for MonoDevelop.MacInterop's AuthorizationServices, which runs a command with
 * administrator rights after the user has authorised it. Here a process that already runs as root
 * starts the command itself; any other process starts it through sudo, which asks for the
 * password on the terminal (the prompt given to the constructor is shown as sudo's prompt).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace MonoDevelop.MacInterop
{
	public class AuthorizationServices
	{
		const string SudoPath = "/usr/bin/sudo";

		[DllImport ("libc", SetLastError = true)]
		static extern uint geteuid ();

		public AuthorizationServices (string prompt)
		{
			Prompt = prompt;
		}

		public string Prompt { get; private set; }

		/// <summary>
		/// Runs the command and returns its standard output and error, merged in the order the lines
		/// arrive. Each line is also handed to lineProcessor, with state, when one is given.
		/// With waitForExit false the command is started and left running, and exitCode is 0.
		/// </summary>
		public string Run<T> (Action<string, T> lineProcessor, T state, bool waitForExit, out int exitCode, string command, params string[] args)
		{
			if (String.IsNullOrEmpty (command))
				throw new ArgumentNullException (nameof (command));

			var psi = new ProcessStartInfo {
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				CreateNoWindow = true
			};

			command = Xamarin.Installer.Common.CommonUtilities.ResolveHostCommand (command);
			if (IsRoot ()) {
				psi.FileName = command;
			} else {
				psi.FileName = SudoPath;
				if (!String.IsNullOrEmpty (Prompt)) {
					psi.ArgumentList.Add ("-p");
					psi.ArgumentList.Add (Prompt + " Password: ");
				}
				psi.ArgumentList.Add ("--");
				psi.ArgumentList.Add (command);
			}
			if (args != null) {
				foreach (string a in args)
					psi.ArgumentList.Add (a ?? String.Empty);
			}

			var output = new StringBuilder ();
			object outputLock = new object ();
			DataReceivedEventHandler onLine = (sender, e) => {
				if (e.Data == null)
					return;
				lock (outputLock) {
					output.AppendLine (e.Data);
					lineProcessor?.Invoke (e.Data, state);
				}
			};

			using (var p = new Process { StartInfo = psi }) {
				p.OutputDataReceived += onLine;
				p.ErrorDataReceived += onLine;
				p.Start ();
				p.BeginOutputReadLine ();
				p.BeginErrorReadLine ();

				if (!waitForExit) {
					exitCode = 0;
					return String.Empty;
				}

				p.WaitForExit ();
				exitCode = p.ExitCode;
			}

			lock (outputLock)
				return output.ToString ();
		}

		static bool IsRoot ()
		{
			try {
				return geteuid () == 0;
			} catch (Exception) {
				return String.Equals (Environment.UserName, "root", StringComparison.Ordinal);
			}
		}
	}
}
