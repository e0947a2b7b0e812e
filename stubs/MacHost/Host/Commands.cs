// Stand-in for the macOS host framework (headless, renders nothing).
// The user's side of the headless host: plain commands read from standard input, one per line,
// that list the open windows and use their controls as a user would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using AppKit;
using Foundation;
using WebKit;

namespace MacHost
{
	public static class Commands
	{
		const BindingFlags InstanceMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		public const string Help =
@"commands:
  windows | list          list the open windows and each outlet's name, type and state
  show NAME               print the full text of an outlet (text view, web view, label, table)
  press NAME              press a button (a table: double-click its selected row; a text field: Return;
                          or NAME may be an [Action]/[Export] method of a controller of an open window)
  type NAME TEXT          type TEXT into a text field or text view
  tick NAME               click a check box (toggles it)
  choose NAME ITEM        choose a popup item, combo box item, table row, web link or a label's link
                          (by number or text)
  menu [ACTION]           list the application's menu actions, or invoke one
  quit                    quit the application (as the Quit menu item does)
  help                    this text
NAME#N is the Nth outlet called NAME in the order 'windows' lists them (e.g. tick Check#2)";

		/// <summary>An outlet as the user sees it: its owner, name and current object.</summary>
		sealed class Outlet
		{
			public NSObject Owner;
			public string Name;
			public NSObject Value;
		}

		/// <summary>Runs one command line on the main thread.</summary>
		public static void Execute (string line)
		{
			line = (line ?? "").Trim ();
			if (line.Length == 0)
				return;
			string verb = FirstWord (line, out string rest);
			switch (verb.ToLowerInvariant ()) {
			case "help":
			case "?":
				Console.WriteLine (Help);
				break;
			case "windows":
			case "list":
				ListWindows ();
				break;
			case "show":
				Show (rest);
				break;
			case "press":
				Press (rest);
				break;
			case "type":
				string name = FirstWord (rest, out string text);
				TypeText (name, text);
				break;
			case "tick":
				Tick (rest);
				break;
			case "choose":
				Choose (rest);
				break;
			case "menu":
				Menu (rest);
				break;
			case "quit":
			case "exit":
				NSApplication.SharedApplication.Terminate (null);
				break;
			default:
				Console.WriteLine ("unknown command '{0}'; type 'help'", verb);
				break;
			}
		}

		#region Finding windows, owners and outlets

		/// <summary>Open windows, the front one first.</summary>
		static List<NSWindow> Windows ()
		{
			var list = NSWindow.OpenWindows;
			list.Reverse ();
			return list;
		}

		/// <summary>The objects whose outlets a window shows: its controller, the window, and the controllers of the views inside it.</summary>
		static List<NSObject> OwnersOf (NSWindow window)
		{
			var owners = new List<NSObject> ();
			if (window.Controller != null)
				owners.Add (window.Controller);
			if (Nib.Outlets (window).Any ())
				owners.Add (window);
			CollectViewOwners (window.ContentView, owners);
			return owners;
		}

		static void CollectViewOwners (NSView view, List<NSObject> owners)
		{
			if (view == null)
				return;
			if (view.OwningController != null && !owners.Contains (view.OwningController))
				owners.Add (view.OwningController);
			if (view.GetType ().Assembly != typeof (NSView).Assembly && Nib.Outlets (view).Any () && !owners.Contains (view))
				owners.Add (view);
			foreach (var sub in view.Subviews)
				CollectViewOwners (sub, owners);
		}

		static IEnumerable<Outlet> OutletsOf (NSObject owner)
		{
			foreach (var prop in Nib.Outlets (owner)) {
				if (!prop.CanRead || prop.GetIndexParameters ().Length > 0)
					continue;
				yield return new Outlet { Owner = owner, Name = prop.Name, Value = prop.GetValue (owner) as NSObject };
			}
		}

		/// <summary>Every owner the user can reach: the open windows' (front first), then the application delegate.</summary>
		static List<NSObject> AllOwners ()
		{
			var owners = Windows ().SelectMany (OwnersOf).ToList ();
			var appDelegate = NSApplication.SharedApplication.Delegate;
			if (appDelegate != null)
				owners.Add (appDelegate);
			return owners;
		}

		/// <summary>An outlet by name; "Check#2" is the second outlet named Check, counted in the order 'windows' lists them.</summary>
		static Outlet FindOutlet (string name)
		{
			int hash = name.LastIndexOf ('#');
			int nth = 1;
			if (hash > 0 && int.TryParse (name.Substring (hash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out nth) && nth > 0)
				name = name.Substring (0, hash);
			else
				nth = 1;
			foreach (var owner in AllOwners ())
				foreach (var outlet in OutletsOf (owner))
					if (outlet.Value != null && string.Equals (outlet.Name, name, StringComparison.OrdinalIgnoreCase) && --nth == 0)
						return outlet;
			// A control made in code has no outlet name: find it by its title.
			foreach (var window in Windows ()) {
				var found = FindByTitle (window.ContentView, name);
				if (found != null)
					return new Outlet { Owner = OwnerOfView (found) ?? window.Controller, Name = name, Value = found };
			}
			return null;
		}

		static NSControl FindByTitle (NSView view, string title)
		{
			if (view == null)
				return null;
			if (view is NSButton button && !(view is NSPopUpButton) && string.Equals (button.Title, title, StringComparison.OrdinalIgnoreCase))
				return button;
			foreach (var sub in view.Subviews) {
				var found = FindByTitle (sub, title);
				if (found != null)
					return found;
			}
			return null;
		}

		static NSObject OwnerOfView (NSView view)
		{
			for (var v = view; v != null; v = v.Superview)
				if (v.OwningController != null)
					return v.OwningController;
			return view.Window?.Controller;
		}

		#endregion

		#region Actions

		/// <summary>The [Action]/[Export] methods of an object (constructors excluded).</summary>
		static IEnumerable<KeyValuePair<string, MethodInfo>> ActionsOf (object target)
		{
			var seen = new HashSet<string> ();
			for (var t = target.GetType (); t != null && t != typeof (NSObject); t = t.BaseType) {
				if (t.Assembly == typeof (NSObject).Assembly)
					break;
				foreach (var m in t.GetMethods (InstanceMembers | BindingFlags.DeclaredOnly)) {
					var export = m.GetCustomAttribute<ExportAttribute> ();
					if (export == null || m.GetParameters ().Length > 1)
						continue;
					var selector = export.Selector ?? m.Name;
					if (seen.Add (selector))
						yield return new KeyValuePair<string, MethodInfo> (selector, m);
				}
			}
		}

		static MethodInfo FindAction (object target, string name)
		{
			name = name.TrimEnd (':');
			foreach (var a in ActionsOf (target))
				if (string.Equals (a.Key.TrimEnd (':'), name, StringComparison.OrdinalIgnoreCase) || string.Equals (a.Value.Name, name, StringComparison.OrdinalIgnoreCase))
					return a.Value;
			return null;
		}

		static void Call (object target, MethodInfo method, NSObject sender)
		{
			var parameters = method.GetParameters ();
			object[] args = new object[parameters.Length];
			if (parameters.Length == 1 && sender != null && parameters [0].ParameterType.IsInstanceOfType (sender))
				args [0] = sender;
			try {
				method.Invoke (target, args);
			} catch (TargetInvocationException ex) when (ex.InnerException != null) {
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture (ex.InnerException).Throw ();
			}
		}

		/// <summary>The name without "On", "Clicked", "Action", "Button" and the like: "OnContinueClicked:" and "ContinueButton" both give "continue".</summary>
		static string Core (string name)
		{
			name = name.TrimEnd (':');
			if (name.Length > 2 && name.StartsWith ("On", StringComparison.Ordinal) && char.IsUpper (name [2]))
				name = name.Substring (2);
			foreach (var suffix in new[] { "Clicked", "Click", "Pressed", "Action", "Button" })
				if (name.Length > suffix.Length && name.EndsWith (suffix, StringComparison.Ordinal))
					name = name.Substring (0, name.Length - suffix.Length);
			return name.ToLowerInvariant ();
		}

		/// <summary>The action a nib would have connected to an outlet, guessed from the names (ContinueButton - OnContinueClicked:).</summary>
		static MethodInfo NibActionFor (Outlet outlet)
		{
			if (outlet.Owner == null || outlet.Name == null)
				return null;
			var core = Core (outlet.Name);
			foreach (var a in ActionsOf (outlet.Owner))
				if (Core (a.Key) == core)
					return a.Value;
			// A table's double action: the one action that takes a table.
			if (outlet.Value is NSTableView) {
				var forTables = ActionsOf (outlet.Owner).Where (a => a.Value.GetParameters ().Length == 1 && a.Value.GetParameters () [0].ParameterType == typeof (NSTableView)).ToList ();
				if (forTables.Count == 1)
					return forTables [0].Value;
			}
			return null;
		}

		/// <summary>What a click does: the control's own handlers, else the action the nib would connect.</summary>
		static void Activate (Outlet outlet)
		{
			var control = outlet.Value as NSControl;
			if (control != null && control.HasActivatedHandlers) {
				control.PerformClick ();
				return;
			}
			var action = NibActionFor (outlet);
			if (action != null) {
				Console.WriteLine ("  -> {0}.{1}", outlet.Owner.GetType ().Name, action.Name);
				Call (outlet.Owner, action, outlet.Value);
				return;
			}
			Console.WriteLine ("  (nothing is connected to {0})", outlet.Name);
		}

		#endregion

		#region Commands

		static void ListWindows ()
		{
			var windows = Windows ();
			if (windows.Count == 0)
				Console.WriteLine ("no open windows");
			foreach (var window in windows) {
				Console.WriteLine ("window \"{0}\" ({1}){2}", window.Title, window.GetType ().Name, window == windows [0] ? " [front]" : "");
				foreach (var owner in OwnersOf (window)) {
					Console.WriteLine ("  {0}{1}", owner.GetType ().Name, owner is NSViewController vc && vc.View != null ? " (view " + vc.View.GetType ().Name + (vc.View.Hidden ? ", hidden" : "") + ")" : "");
					foreach (var outlet in OutletsOf (owner)) {
						var lines = Describe (outlet.Value, 3).ToList ();
						var connected = NibActionFor (outlet);
						Console.WriteLine ("    {0,-28} {1,-22} {2}{3}", outlet.Name, outlet.Value == null ? "(none)" : outlet.Value.GetType ().Name,
							lines.Count > 0 ? lines [0] : "", connected != null && !(outlet.Value is NSControl c && c.HasActivatedHandlers) ? "  -> " + connected.Name : "");
						foreach (var more in lines.Skip (1))
							Console.WriteLine ("    {0,-28} {1,-22} {2}", "", "", more);
					}
					var actions = ActionsOf (owner).Select (a => a.Key).Where (k => k != "initWithCoder:").ToList ();
					if (actions.Count > 0)
						Console.WriteLine ("    actions: {0}", string.Join (", ", actions));
				}
			}
		}

		static void Show (string name)
		{
			var outlet = FindOutlet (name.Trim ());
			if (outlet == null) {
				Console.WriteLine ("no outlet '{0}' in the open windows", name);
				return;
			}
			foreach (var line in Describe (outlet.Value, int.MaxValue))
				Console.WriteLine (line);
		}

		static void Press (string name)
		{
			name = name.Trim ();
			var outlet = FindOutlet (name);
			if (outlet == null) {
				// Not a control: an action of that name, as a nib's button would call it.
				foreach (var owner in AllOwners ()) {
					var action = FindAction (owner, name);
					if (action != null) {
						// The sender is the control the nib would connect to this action, if any.
						var sender = OutletsOf (owner).FirstOrDefault (o => o.Value != null && NibActionFor (o) == action);
						Console.WriteLine ("  -> {0}.{1}", owner.GetType ().Name, action.Name);
						Call (owner, action, sender?.Value);
						return;
					}
				}
				Console.WriteLine ("no button or action '{0}' in the open windows", name);
				return;
			}
			if (IsDisabled (outlet))
				return;
			switch (outlet.Value) {
			case NSTableView table:
				// A double click on the selected row: the table's double action.
				table.ClickedRow = table.SelectedRow;
				Activate (outlet);
				break;
			case NSMenuItem item:
				item.PerformClick ();
				break;
			default:
				Activate (outlet);
				break;
			}
		}

		static void TypeText (string name, string text)
		{
			var outlet = FindOutlet (name);
			if (outlet == null) {
				Console.WriteLine ("no outlet '{0}' in the open windows", name);
				return;
			}
			if (IsDisabled (outlet))
				return;
			switch (outlet.Value) {
			case NSTextField field:
				field.StringValue = text;
				break;
			case NSText view:
				view.Value = text;
				break;
			default:
				Console.WriteLine ("{0} is a {1}; text can be typed into text fields and text views", name, outlet.Value.GetType ().Name);
				return;
			}
			Console.WriteLine ("  {0} = \"{1}\"", outlet.Name, text);
		}

		static void Tick (string name)
		{
			var outlet = FindOutlet (name.Trim ());
			var button = outlet?.Value as NSButton;
			if (button == null) {
				Console.WriteLine ("no check box '{0}' in the open windows", name);
				return;
			}
			if (IsDisabled (outlet))
				return;
			// Any state other than On, including Mixed, becomes On, so a tick here never produces
			// Mixed, whereas an AppKit button that allows mixed state can step through it when
			// clicked.
			button.State = button.State == NSCellStateValue.On ? NSCellStateValue.Off : NSCellStateValue.On;
			Console.WriteLine ("  {0} is now {1}", outlet.Name, button.State == NSCellStateValue.On ? "ticked" : "not ticked");
			Activate (outlet);
		}

		static void Choose (string args)
		{
			string name = FirstWord (args, out string item);
			var outlet = FindOutlet (name);
			if (outlet == null) {
				Console.WriteLine ("no outlet '{0}' in the open windows", name);
				return;
			}
			if (IsDisabled (outlet))
				return;
			int index;
			switch (outlet.Value) {
			case NSPopUpButton popup:
				index = PickIndex (item, popup.Items ().Select (i => i.Title).ToList (), 0);
				if (index < 0)
					break;
				popup.SelectItem (index);
				Console.WriteLine ("  {0}: chose \"{1}\"", outlet.Name, popup.TitleOfSelectedItem);
				Activate (outlet);
				return;
			case NSComboBox combo:
				index = PickIndex (item, combo.Values.Select (v => v?.ToString () ?? "").ToList (), 0);
				if (index < 0)
					break;
				combo.SelectItem (index);
				Console.WriteLine ("  {0}: chose \"{1}\"", outlet.Name, combo.StringValue);
				if (combo.HasActivatedHandlers)
					combo.PerformClick ();
				return;
			case NSTableView table:
				var rows = Enumerable.Range (0, (int) table.RowCount).Select (r => table.CellText (r, table.TableColumns () [0])).ToList ();
				index = PickIndex (item, rows, 0);
				if (index < 0)
					break;
				table.SelectRow (index, false);
				Console.WriteLine ("  {0}: selected row {1} \"{2}\"", outlet.Name, index, rows [index]);
				return;
			case WebView web:
				var links = web.Links;
				index = PickIndex (item, links.Select (l => l.Key).ToList (), 1);
				if (index < 0)
					index = links.FindIndex (l => l.Value == item.Trim ());
				if (index < 0 && item.Contains (":")) {
					web.FollowLink (item.Trim ());
					return;
				}
				if (index < 0)
					break;
				Console.WriteLine ("  {0}: following \"{1}\" ({2})", outlet.Name, links [index].Key, links [index].Value);
				web.FollowLink (links [index].Value);
				return;
			case NSTextField label when label.Selectable && label.AttributedStringValue.Links.Count > 0:
				// A link in a selectable label opens as a click on it does: through the workspace.
				var labelLinks = label.AttributedStringValue.Links;
				index = PickIndex (item, labelLinks.Select (l => l.Key).ToList (), 1);
				if (index < 0)
					break;
				Console.WriteLine ("  {0}: following \"{1}\" ({2})", outlet.Name, labelLinks [index].Key, labelLinks [index].Value);
				NSWorkspace.SharedWorkspace.OpenUrl (labelLinks [index].Value as NSUrl ?? new NSUrl (labelLinks [index].Value.ToString ()));
				return;
			default:
				Console.WriteLine ("{0} is a {1}; choose works on popups, combo boxes, tables, web views and links in labels", name, outlet.Value.GetType ().Name);
				return;
			}
			Console.WriteLine ("no item '{0}' in {1}", item, name);
		}

		static void Menu (string name)
		{
			name = name.Trim ();
			var appDelegate = NSApplication.SharedApplication.Delegate;
			// The responder chain: the front window's controllers, then the application delegate.
			var chain = Windows ().Take (1).SelectMany (OwnersOf).ToList ();
			if (appDelegate != null)
				chain.Add (appDelegate);
			if (name.Length == 0) {
				if (appDelegate != null)
					foreach (var a in ActionsOf (appDelegate))
						Console.WriteLine ("  {0}", a.Key);
				foreach (var item in NSApplication.SharedApplication.MainMenu.ItemArray ())
					if (!string.IsNullOrEmpty (item.Title))
						Console.WriteLine ("  menu item \"{0}\"{1}", item.Title, item.Enabled ? "" : " [disabled]");
				return;
			}
			foreach (var owner in chain) {
				var action = FindAction (owner, name);
				if (action != null) {
					Console.WriteLine ("  -> {0}.{1}", owner.GetType ().Name, action.Name);
					Call (owner, action, null);
					return;
				}
			}
			Console.WriteLine ("no menu action '{0}'; type 'menu' for the list", name);
		}

		static bool IsDisabled (Outlet outlet)
		{
			bool enabled = true;
			bool hidden = false;
			if (outlet.Value is NSControl control) {
				enabled = control.Enabled;
			} else if (outlet.Value is NSMenuItem item) {
				enabled = item.Enabled;
			}
			for (var v = outlet.Value as NSView; v != null; v = v.Superview)
				hidden |= v.Hidden;
			if (!enabled)
				Console.WriteLine ("{0} is disabled", outlet.Name);
			else if (hidden)
				Console.WriteLine ("{0} is hidden", outlet.Name);
			return !enabled || hidden;
		}

		#endregion

		#region Describing controls

		/// <summary>A control's state in a few lines (at most maxLines of text).</summary>
		static IEnumerable<string> Describe (NSObject value, int maxLines)
		{
			var flags = new List<string> ();
			if (value is NSView view && view.Hidden)
				flags.Add ("hidden");
			if (value is NSControl control && !control.Enabled)
				flags.Add ("disabled");
			if (value is NSMenuItem menuItem && !menuItem.Enabled)
				flags.Add ("disabled");
			string f = flags.Count == 0 ? "" : " [" + string.Join (", ", flags) + "]";
			switch (value) {
			case null:
				yield break;
			case NSPopUpButton popup:
				yield return "\"" + popup.TitleOfSelectedItem + "\"" + f;
				foreach (var line in Numbered (popup.Items ().Select (i => i.Title), (int) popup.IndexOfSelectedItem, 0, maxLines))
					yield return line;
				break;
			case NSButton button:
				yield return (button.State == NSCellStateValue.On ? "[x] " : button.State == NSCellStateValue.Mixed ? "[-] " : "") + "\"" + button.Title + "\"" + f;
				break;
			case NSComboBox combo:
				yield return "\"" + combo.StringValue + "\"" + f;
				foreach (var line in Numbered (combo.Values.Select (v => v?.ToString () ?? ""), (int) combo.SelectedIndex, 0, maxLines))
					yield return line;
				break;
			case NSTableView table:
				yield return table.RowCount + " rows" + f;
				var column = table.TableColumns () [0];
				var rows = Enumerable.Range (0, (int) table.RowCount).Select (r => table.CellText (r, column));
				foreach (var line in Numbered (rows, (int) table.SelectedRow, 0, maxLines))
					yield return line;
				break;
			case NSTextField field:
				foreach (var line in Text (field.StringValue, f, maxLines))
					yield return line;
				break;
			case NSText text:
				foreach (var line in Text (text.Value, f, maxLines))
					yield return line;
				break;
			case WebView web:
				foreach (var line in Text (web.Text, f, maxLines))
					yield return line;
				var links = web.Links;
				foreach (var line in Numbered (links.Select (l => l.Key + " <" + l.Value + ">"), -1, 1, maxLines == int.MaxValue ? int.MaxValue : 10))
					yield return "link " + line.TrimStart ();
				break;
			case NSProgressIndicator progress:
				yield return (progress.Indeterminate ? (progress.Animating ? "busy" : "idle") : string.Format (CultureInfo.InvariantCulture, "{0:0.#} of {1:0.#}", progress.DoubleValue, progress.MaxValue)) + f;
				break;
			case NSImageView image:
				yield return (image.Image == null ? "no image" : image.Image.Description) + f;
				break;
			case NSBox box:
				yield return (string.IsNullOrEmpty (box.Title) ? "" : "\"" + box.Title + "\" ") + box.Subviews.Length + " subviews" + f;
				break;
			case NSMenuItem item:
				yield return "\"" + item.Title + "\"" + f;
				break;
			case NSView other:
				yield return other.Subviews.Length + " subviews" + f;
				break;
			default:
				yield return value.Description;
				break;
			}
		}

		/// <summary>What an accessory view of an alert shows: its text outlets.</summary>
		internal static IEnumerable<string> DescribeView (NSView view)
		{
			var owners = new List<NSObject> ();
			CollectViewOwners (view, owners);
			foreach (var owner in owners)
				foreach (var outlet in OutletsOf (owner))
					foreach (var line in Describe (outlet.Value, 20))
						yield return outlet.Name + ": " + line;
		}

		static IEnumerable<string> Text (string text, string flags, int maxLines)
		{
			var lines = (text ?? "").Replace ("\r", "").Split ('\n');
			if (maxLines == int.MaxValue) {
				foreach (var l in lines)
					yield return l;
				yield break;
			}
			var first = lines [0].Length > 100 ? lines [0].Substring (0, 100) + "..." : lines [0];
			yield return "\"" + first + "\"" + (lines.Length > 1 ? " (+" + (lines.Length - 1) + " lines; 'show' prints all)" : "") + flags;
		}

		static IEnumerable<string> Numbered (IEnumerable<string> items, int selected, int firstNumber, int maxLines)
		{
			int i = 0;
			foreach (var item in items) {
				if (i >= maxLines) {
					yield return "  ...";
					yield break;
				}
				yield return string.Format ("  {0}{1}: {2}", i == selected ? "*" : " ", i + firstNumber, item);
				i++;
			}
		}

		#endregion

		#region Parsing

		static string FirstWord (string s, out string rest)
		{
			s = (s ?? "").Trim ();
			int space = s.IndexOf (' ');
			if (space < 0) {
				rest = "";
				return s;
			}
			rest = s.Substring (space + 1).Trim ();
			return s.Substring (0, space);
		}

		/// <summary>"press OK" gives "OK"; a line without the verb is returned as it is.</summary>
		internal static string StripVerb (string line, string verb)
		{
			line = (line ?? "").Trim ();
			string first = FirstWord (line, out string rest);
			return string.Equals (first, verb, StringComparison.OrdinalIgnoreCase) ? rest : line;
		}

		/// <summary>Finds an item by its number (counted from firstNumber) or by its text: exact, then ignoring case, then a prefix, then a part.</summary>
		internal static int PickIndex (string answer, IList<string> items, int firstNumber = 1)
		{
			answer = (answer ?? "").Trim ();
			if (int.TryParse (answer, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n - firstNumber >= 0 && n - firstNumber < items.Count)
				return n - firstNumber;
			if (answer.Length == 0)
				return -1;
			int i = items.IndexOf (answer);
			if (i < 0)
				i = FindIndex (items, s => string.Equals (s, answer, StringComparison.OrdinalIgnoreCase));
			if (i < 0)
				i = FindIndex (items, s => s != null && s.StartsWith (answer, StringComparison.OrdinalIgnoreCase));
			if (i < 0)
				i = FindIndex (items, s => s != null && s.IndexOf (answer, StringComparison.OrdinalIgnoreCase) >= 0);
			return i;
		}

		static int FindIndex (IList<string> items, Func<string, bool> match)
		{
			for (int i = 0; i < items.Count; i++)
				if (match (items [i]))
					return i;
			return -1;
		}

		#endregion
	}
}
