// Stand-in for the macOS host framework (headless, renders nothing).
// The application object: launch, the main loop, termination, and the running-application handle.
using System;
using System.Linq;
using System.Reflection;
using Foundation;
using MacHost;

namespace AppKit
{
	public enum NSApplicationTerminateReply
	{
		Cancel = 0,
		Now = 1,
		Later = 2,
	}

	public enum NSRequestUserAttentionType
	{
		CriticalRequest = 0,
		InformationalRequest = 10,
	}

	public class NSApplicationDelegate : NSObject
	{
		public virtual void DidFinishLaunching (NSNotification notification)
		{
		}

		public virtual NSApplicationTerminateReply ApplicationShouldTerminate (NSApplication sender)
		{
			return NSApplicationTerminateReply.Now;
		}

		public virtual void WillTerminate (NSNotification notification)
		{
		}
	}

	public class NSApplication : NSResponder
	{
		static NSApplication shared;

		public static NSApplication SharedApplication {
			get {
				if (shared == null)
					shared = new NSApplication ();
				return shared;
			}
		}

		/// <summary>The calling thread becomes the application's main thread.</summary>
		public static void Init ()
		{
			HostLoop.ClaimMainThread ();
			var app = SharedApplication;
		}

		/// <summary>
		/// Creates the application delegate as the main nib would (the class registered as
		/// "AppDelegate", else the only NSApplicationDelegate subclass of the program), sends
		/// DidFinishLaunching and runs the main loop until Terminate. Like on a Mac it does not
		/// return: the process exits after the termination hooks.
		/// </summary>
		public static void Main (string[] args)
		{
			var app = SharedApplication;
			if (app.Delegate == null)
				app.Delegate = CreateDelegate ();
			var created = new System.Collections.Generic.List<NSObject> ();
			if (app.Delegate != null) {
				Nib.ConnectOutlets (app.Delegate, null, created);
				Nib.Awake (created, app.Delegate);
			}
			Console.WriteLine ("[host] headless application started; type 'help' for commands.");
			HostLoop.BeginInvoke (() => {
				if (app.Delegate != null)
					app.Delegate.DidFinishLaunching (new NSNotification ("NSApplicationDidFinishLaunchingNotification", app));
			});
			HostLoop.Run ();
			Console.Out.Flush ();
			Environment.Exit (0);
		}

		static NSApplicationDelegate CreateDelegate ()
		{
			var entry = Assembly.GetEntryAssembly ();
			var type = Nib.FindRegisteredType ("AppDelegate", typeof (NSApplicationDelegate), entry);
			if (type == null && entry != null) {
				var candidates = entry.GetTypes ().Where (t => !t.IsAbstract && typeof (NSApplicationDelegate).IsAssignableFrom (t)).ToList ();
				if (candidates.Count == 1)
					type = candidates [0];
			}
			return type == null ? null : (NSApplicationDelegate) Nib.Create (type);
		}

		NSMenu mainMenu = new NSMenu ("MainMenu");

		public NSApplicationDelegate Delegate { get; set; }

		public NSMenu MainMenu {
			get { return mainMenu; }
			set { mainMenu = value; }
		}

		/// <summary>
		/// Asks the delegate (ApplicationShouldTerminate), then runs WillTerminate and ends the
		/// main loop. From another thread the request is queued to the main thread.
		/// </summary>
		public void Terminate (NSObject sender)
		{
			if (HostLoop.Terminated)
				return;
			if (!HostLoop.IsMainThread) {
				BeginInvokeOnMainThread (() => Terminate (sender));
				return;
			}
			var reply = Delegate == null ? NSApplicationTerminateReply.Now : Delegate.ApplicationShouldTerminate (this);
			if (reply == NSApplicationTerminateReply.Cancel) {
				Console.WriteLine ("[host] termination cancelled by the application.");
				return;
			}
			if (Delegate != null)
				Delegate.WillTerminate (new NSNotification ("NSApplicationWillTerminateNotification", this));
			Console.WriteLine ("[host] application terminated.");
			HostLoop.Terminated = true;
		}

		public nint RequestUserAttention (NSRequestUserAttentionType requestType)
		{
			Console.WriteLine ("[host] the application asks for the user's attention ({0}).", requestType);
			return 0;
		}
	}

	public class NSRunningApplication : NSObject
	{
		static readonly NSRunningApplication current = new NSRunningApplication ();

		public static NSRunningApplication CurrentApplication => current;

		/// <summary>Asks the application to quit; it happens later on the main loop, as a quit event would.</summary>
		public bool Terminate ()
		{
			HostLoop.BeginInvoke (() => NSApplication.SharedApplication.Terminate (null));
			return true;
		}
	}

	public class NSWorkspace : NSObject
	{
		static readonly NSWorkspace shared = new NSWorkspace ();

		public static NSWorkspace SharedWorkspace => shared;

		public bool OpenUrl (NSUrl url)
		{
			return Open (url.ToString ());
		}

		public bool OpenFile (string fullPath)
		{
			return Open (fullPath);
		}

		/// <summary>
		/// Opens as the workspace does on a Mac, through /usr/bin/open: its stand-in under
		/// $XI_HOST_TOOLS (this machine's own /usr/bin/open is another program); without one it
		/// only says what it would open.
		/// </summary>
		static bool Open (string what)
		{
			string tools = Environment.GetEnvironmentVariable ("XI_HOST_TOOLS");
			string open = (tools ?? "").TrimEnd ('/') + "/usr/bin/open";
			if (String.IsNullOrEmpty (tools) || !System.IO.File.Exists (open)) {
				Console.WriteLine ("[host] would open: {0}", what);
				return false;
			}
			var psi = new System.Diagnostics.ProcessStartInfo (open) { UseShellExecute = false };
			psi.ArgumentList.Add (what);
			using (var process = System.Diagnostics.Process.Start (psi)) {
				process.WaitForExit ();
				return process.ExitCode == 0;
			}
		}

		public void ActivateFileViewer (NSUrl[] fileUrls)
		{
			foreach (var url in fileUrls ?? new NSUrl[0])
				Console.WriteLine ("[host] would reveal in the file viewer: {0}", url);
		}
	}
}
