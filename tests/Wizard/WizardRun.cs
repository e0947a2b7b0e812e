// The program as a user starts it (stubs/start.sh): a copy laid out as the program's build is, in a
// bundle's Contents/MonoBundle, whose settings point at this run's own download site (made by stubs/server/make-site.sh, served here so that a test can hold a
// download and stop the server under it), the stand-in macOS programs, and a temp host root and
// home. Commands are typed on its standard input and its output is read back.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using MacInstaller;
using Xamarin.Installer.Common;
using Xunit;

namespace Tests.Wizard
{
	sealed class WizardRun : IDisposable
	{
		public static readonly string Repo = FindRepo ();

		public readonly string Root = Path.Combine (Path.GetTempPath (), "wizard-tests-" + Guid.NewGuid ().ToString ("N"));
		public readonly int Port;
		public string HostRoot => Path.Combine (Root, "host");
		public string Home => Path.Combine (Root, "home");
		public string Site => Path.Combine (Root, "site");
		public string App => Path.Combine (Root, "MacInstaller.app", "Contents", "MonoBundle");
		public string ManifestOption => "--manifest=http://127.0.0.1:" + Port + "/Mac/Universal/InstallationManifest.xml";

		HttpListener listener;
		readonly ManualResetEventSlim release = new ManualResetEventSlim (true);
		Process process;
		readonly StringBuilder output = new StringBuilder ();

		public WizardRun ()
		{
			var probe = new TcpListener (IPAddress.Loopback, 0);
			probe.Start ();
			Port = ((IPEndPoint) probe.LocalEndpoint).Port;
			probe.Stop ();
			Directory.CreateDirectory (HostRoot);
			Directory.CreateDirectory (Home);
			Run ("sh", Path.Combine (Repo, "stubs/server/make-site.sh"), Site, Port.ToString ());
			CommonUtilities.CopyDirectory (Path.GetDirectoryName (typeof (AppDelegate).Assembly.Location), App);
			string config = Path.Combine (App, "QuadeLin.exe.config");
			File.WriteAllText (config, File.ReadAllText (config).Replace ("127.0.0.1:8765", "127.0.0.1:" + Port));
			StartServer ();
		}

		/// <summary>While held, downloads of product archives wait until released or the server stops.</summary>
		public void HoldDownloads () => release.Reset ();

		public void StartServer ()
		{
			listener = new HttpListener ();
			listener.Prefixes.Add ("http://127.0.0.1:" + Port + "/");
			listener.Start ();
			var l = listener;
			new Thread (() => {
				while (l.IsListening) {
					HttpListenerContext ctx;
					try {
						ctx = l.GetContext ();
					} catch {
						return;
					}
					ThreadPool.QueueUserWorkItem (_ => Answer (ctx));
				}
			}) { IsBackground = true }.Start ();
		}

		/// <summary>Stops the server, cutting off the downloads in progress.</summary>
		public void StopServer ()
		{
			listener.Abort ();
			release.Set ();
		}

		void Answer (HttpListenerContext ctx)
		{
			try {
				string file = Path.Combine (Site, ctx.Request.Url.AbsolutePath.TrimStart ('/'));
				if (!File.Exists (file)) {
					ctx.Response.StatusCode = 404;
					ctx.Response.Close ();
					return;
				}
				byte[] data = File.ReadAllBytes (file);
				ctx.Response.ContentLength64 = data.Length;
				if (ctx.Request.HttpMethod == "GET") {
					if (ctx.Request.Url.AbsolutePath.StartsWith ("/downloads/", StringComparison.Ordinal))
						release.Wait ();
					ctx.Response.OutputStream.Write (data, 0, data.Length);
				}
				ctx.Response.Close ();
			} catch {
				ctx.Response.Abort ();
			}
		}

		/// <summary>Starts the program in the folder with the arguments.</summary>
		public void Start (string app, params string[] args)
		{
			var psi = new ProcessStartInfo ("dotnet") {
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
			};
			psi.ArgumentList.Add (Path.Combine (app, "MacInstaller.dll"));
			foreach (var a in args)
				psi.ArgumentList.Add (a);
			psi.Environment ["HOME"] = Home;
			psi.Environment ["XDG_DOCUMENTS_DIR"] = Home;
			psi.Environment ["XI_HOST_ROOT"] = HostRoot;
			psi.Environment ["XI_HOST_TOOLS"] = Path.Combine (Repo, "stubs/mactools");
			lock (output)
				output.Clear ();
			process = Process.Start (psi);
			DataReceivedEventHandler add = (s, e) => {
				lock (output)
					output.AppendLine (e.Data);
			};
			process.OutputDataReceived += add;
			process.ErrorDataReceived += add;
			process.BeginOutputReadLine ();
			process.BeginErrorReadLine ();
			Type ("windows");
		}

		public string Output {
			get {
				lock (output)
					return output.ToString ();
			}
		}

		/// <summary>Types the command and waits until the output shows the text, asking for the windows meanwhile.</summary>
		public void Type (string command, string expect = null)
		{
			int mark = Output.Length;
			process.StandardInput.WriteLine (command);
			if (expect != null)
				WaitFor (expect, mark);
		}

		public void WaitFor (string expect, int mark = 0)
		{
			var deadline = DateTime.UtcNow.AddSeconds (120);
			while (!Output.Substring (mark).Contains (expect)) {
				Assert.True (DateTime.UtcNow < deadline && !process.HasExited, "no '" + expect + "' in:\n" + Output.Substring (mark));
				Thread.Sleep (300);
				process.StandardInput.WriteLine ("windows");
			}
		}

		public void Quit ()
		{
			Type ("quit");
			Assert.True (process.WaitForExit (60000));
		}

		public string OpenLog => File.Exists (Path.Combine (HostRoot, "open.log")) ? File.ReadAllText (Path.Combine (HostRoot, "open.log")) : "";

		public void Dispose ()
		{
			if (process != null && !process.HasExited)
				process.Kill (true);
			try {
				listener?.Abort ();
			} catch {
			}
			release.Set ();
			Directory.Delete (Root, true);
		}

		static string FindRepo ()
		{
			for (var dir = Path.GetDirectoryName (typeof (WizardRun).Assembly.Location); dir != null; dir = Path.GetDirectoryName (dir))
				if (Directory.Exists (Path.Combine (dir, "stubs", "mactools")))
					return dir;
			throw new InvalidOperationException ("repository not found");
		}

		/// <summary>Runs a command on this run's host root and checks that it succeeds.</summary>
		public void Run (string file, params string[] args)
		{
			CommonUtilities.RunCommand (file, out int exitCode, true, psi => psi.Environment ["XI_HOST_ROOT"] = HostRoot, args);
			Assert.Equal (0, exitCode);
		}
	}
}
