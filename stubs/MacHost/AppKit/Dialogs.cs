// Stand-in for the macOS host framework (headless, renders nothing).
// Alerts and file panels. A modal dialog is printed, and the user's answer is read from standard
// input; at the end of input the default answer is taken.
using System;
using System.Collections.Generic;
using System.Linq;
using Foundation;
using MacHost;

namespace AppKit
{
	public enum NSAlertStyle : ulong
	{
		Warning = 0,
		Informational = 1,
		Critical = 2,
	}

	public enum NSModalResponse : long
	{
		Cancel = 0,
		OK = 1,
	}

	public enum NSAlertButtonReturn : long
	{
		First = 1000,
		Second = 1001,
		Third = 1002,
	}

	public class NSAlert : NSObject
	{
		public string MessageText { get; set; } = "";
		public string InformativeText { get; set; } = "";
		public NSAlertStyle AlertStyle { get; set; }
		public NSView AccessoryView { get; set; }
		public bool ShowsHelp { get; set; }
		public bool ShowsSuppressionButton { get; set; }
		public NSImage Icon { get; set; }

		/// <summary>Prints the alert, reads the chosen button (an alert here has only "OK") and returns 1000 + its index.</summary>
		public nint RunModal ()
		{
			var titles = new List<string> { "OK" };
			Print ("alert");
			Console.WriteLine ("  buttons: {0}", string.Join (", ", titles.Select ((t, i) => (i + 1) + ") " + t)));
			Console.WriteLine ("  answer with a button number or title (e.g. 'press {0}'), or an empty line for '{0}'", titles [0]);
			while (true) {
				var line = HostLoop.ReadModalLine ();
				if (line == null) {
					Console.WriteLine ("  (end of input: choosing '{0}')", titles [0]);
					return (nint) (long) NSAlertButtonReturn.First;
				}
				// An empty line is the Return key: the default (first) button.
				int index = line.Trim ().Length == 0 ? 0 : Commands.PickIndex (Commands.StripVerb (line, "press"), titles);
				if (index >= 0) {
					Console.WriteLine ("  chosen: {0}", titles [index]);
					return (nint) ((long) NSAlertButtonReturn.First + index);
				}
				Console.WriteLine ("  no such button: {0}", line.Trim ());
			}
		}

		/// <summary>A sheet does not block: it is printed, and dismissed at once.</summary>
		public void BeginSheet (NSWindow window)
		{
			Print ("sheet on \"" + (window?.Title ?? "") + "\"");
		}

		void Print (string kind)
		{
			Console.WriteLine ("[host] {0} ({1}): {2}", kind, AlertStyle, MessageText);
			if (!string.IsNullOrEmpty (InformativeText))
				Console.WriteLine ("  {0}", InformativeText.Replace ("\n", "\n  "));
			if (AccessoryView != null)
				foreach (var line in Commands.DescribeView (AccessoryView))
					Console.WriteLine ("  " + line);
		}
	}

	/// <summary>A save panel: the user types a path, or 'cancel'.</summary>
	public class NSSavePanel : NSWindow
	{
		public string[] AllowedFileTypes { get; set; }
		public bool AllowsOtherFileTypes { get; set; }
		public bool CanCreateDirectories { get; set; }
		public NSUrl DirectoryUrl { get; set; }
		public bool ExtensionHidden { get; set; }
		public string NameFieldStringValue { get; set; }
		public bool ShowsHiddenFiles { get; set; }
		public string Message { get; set; }

		public NSUrl Url { get; protected set; }

		protected virtual string DefaultPath ()
		{
			var dir = DirectoryUrl == null ? Environment.CurrentDirectory : DirectoryUrl.Path;
			return string.IsNullOrEmpty (NameFieldStringValue) ? dir : System.IO.Path.Combine (dir, NameFieldStringValue);
		}

		/// <summary>Asks for a path; returns 1 (OK) with Url set, or 0 (Cancel).</summary>
		public virtual nint RunModal ()
		{
			var path = AskForPath (GetType ().Name, DefaultPath ());
			if (path == null)
				return (nint) (long) NSModalResponse.Cancel;
			Url = NSUrl.FromFilename (path);
			return (nint) (long) NSModalResponse.OK;
		}

		protected string AskForPath (string kind, string defaultPath)
		{
			Console.WriteLine ("[host] {0}: {1}", kind, !string.IsNullOrEmpty (Title) ? Title : Message ?? "choose a location");
			Console.WriteLine ("  type a path (e.g. 'type {0}'), 'ok' for the default, or 'cancel'", defaultPath);
			var line = HostLoop.ReadModalLine ();
			if (line == null) {
				Console.WriteLine ("  (end of input: cancelled)");
				return null;
			}
			line = Commands.StripVerb (line, "type").Trim ();
			if (line.Equals ("cancel", StringComparison.OrdinalIgnoreCase) || line.Length == 0)
				return null;
			if (line.Equals ("ok", StringComparison.OrdinalIgnoreCase))
				return defaultPath;
			if (line.StartsWith ("~/"))
				line = System.IO.Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.UserProfile), line.Substring (2));
			return System.IO.Path.GetFullPath (line);
		}
	}

	/// <summary>An open panel: the user types a path, or 'cancel'.</summary>
	public class NSOpenPanel : NSSavePanel
	{
		public bool CanChooseFiles { get; set; } = true;
		public bool CanChooseDirectories { get; set; }
		public bool AllowsMultipleSelection { get; set; }

		public NSUrl[] Urls { get; private set; } = new NSUrl[0];

		protected override string DefaultPath ()
		{
			return DirectoryUrl == null ? Environment.CurrentDirectory : DirectoryUrl.Path;
		}

		public override nint RunModal ()
		{
			var kind = CanChooseDirectories && !CanChooseFiles ? "open panel (folder)" : "open panel";
			var path = AskForPath (kind, DefaultPath ());
			// As on a Mac, what the panel's settings exclude can't be chosen: it asks again.
			while (path != null && (!CanChooseFiles && System.IO.File.Exists (path) || !CanChooseDirectories && System.IO.Directory.Exists (path))) {
				Console.WriteLine ("  {0} can't be chosen here: the panel chooses {1} only", path, CanChooseFiles ? "files" : "folders");
				path = AskForPath (kind, DefaultPath ());
			}
			if (path == null) {
				Urls = new NSUrl[0];
				return (nint) (long) NSModalResponse.Cancel;
			}
			Url = NSUrl.FromFilename (path);
			Urls = new[] { Url };
			return (nint) (long) NSModalResponse.OK;
		}
	}
}
