// Stand-in for the macOS host framework (headless, renders nothing).
// Loads a "nib" without any .xib: the top-level object is an instance of the class registered
// under the nib's name, and every empty [Outlet] gets a fresh instance of its declared type.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AppKit;
using Foundation;

namespace MacHost
{
	static class Nib
	{
		const BindingFlags InstanceMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		/// <summary>The class registered with [Register (name)], looked for in the owner's assembly first.</summary>
		public static Type FindRegisteredType (string name, Type baseType, Assembly preferred)
		{
			if (string.IsNullOrEmpty (name))
				return null;
			var assemblies = AppDomain.CurrentDomain.GetAssemblies ().OrderBy (a => a == preferred ? 0 : 1);
			foreach (var assembly in assemblies) {
				Type[] types;
				try {
					types = assembly.GetTypes ();
				} catch (ReflectionTypeLoadException ex) {
					types = ex.Types.Where (t => t != null).ToArray ();
				}
				foreach (var type in types) {
					if (type.IsAbstract || !baseType.IsAssignableFrom (type))
						continue;
					var reg = type.GetCustomAttribute<RegisterAttribute> (false);
					if (reg != null && (reg.Name ?? type.Name) == name)
						return type;
				}
			}
			return null;
		}

		/// <summary>Creates an object as a nib does: through its "initWithCoder:" constructor when it has one.</summary>
		public static object Create (Type type)
		{
			var withCoder = type.GetConstructor (InstanceMembers, null, new[] { typeof (NSCoder) }, null);
			if (withCoder != null && withCoder.DeclaringType == type)
				return withCoder.Invoke (new object[] { new NSCoder () });
			var plain = type.GetConstructor (InstanceMembers, null, Type.EmptyTypes, null);
			if (plain != null)
				return plain.Invoke (null);
			if (withCoder != null)
				return withCoder.Invoke (new object[] { new NSCoder () });
			var withHandle = type.GetConstructor (InstanceMembers, null, new[] { typeof (IntPtr) }, null);
			if (withHandle != null)
				return withHandle.Invoke (new object[] { IntPtr.Zero });
			throw new InvalidOperationException ("Cannot create an instance of " + type.FullName + " for a nib.");
		}

		/// <summary>The type a controller expects for its view or window: the most derived "View"/"Window" property.</summary>
		public static Type ExpectedType (object owner, string propertyName, Type fallback)
		{
			for (var t = owner.GetType (); t != null; t = t.BaseType) {
				var prop = t.GetProperty (propertyName, InstanceMembers | BindingFlags.DeclaredOnly);
				if (prop != null && fallback.IsAssignableFrom (prop.PropertyType) && !prop.PropertyType.IsAbstract)
					return prop.PropertyType;
			}
			return fallback;
		}

		/// <summary>All [Outlet] properties of an object's class and its base classes.</summary>
		public static IEnumerable<PropertyInfo> Outlets (object owner)
		{
			var seen = new HashSet<string> ();
			for (var t = owner.GetType (); t != null && t != typeof (NSObject); t = t.BaseType) {
				foreach (var prop in t.GetProperties (InstanceMembers | BindingFlags.DeclaredOnly)) {
					if (prop.GetCustomAttribute<OutletAttribute> () != null && seen.Add (prop.Name))
						yield return prop;
				}
			}
		}

		/// <summary>
		/// Gives each empty outlet of the owner (and of the objects so created) a new instance of its
		/// declared type. Views go into the container, menu items into the main menu. Every object
		/// created is returned, so the caller can send AwakeFromNib to them.
		/// </summary>
		public static void ConnectOutlets (object owner, NSView container, List<NSObject> created, int depth = 0)
		{
			if (depth > 4)
				return;
			foreach (var prop in Outlets (owner)) {
				if (!prop.CanRead || !prop.CanWrite || prop.GetIndexParameters ().Length > 0)
					continue;
				if (prop.GetValue (owner) != null)
					continue;
				var type = prop.PropertyType;
				if (type.IsAbstract || type.IsInterface || !typeof (NSObject).IsAssignableFrom (type))
					continue;
				var value = (NSObject) Create (type);
				prop.SetValue (owner, value);
				created.Add (value);
				var view = value as NSView;
				if (view != null && container != null)
					container.AddSubview (view);
				var menuItem = value as NSMenuItem;
				if (menuItem != null && menuItem.Menu == null) {
					// Untitled without a nib file: the outlet's name stands for the item's title.
					if (menuItem.Title.Length == 0)
						menuItem.Title = prop.Name;
					NSApplication.SharedApplication.MainMenu.AddItem (menuItem);
				}
				// Outlets of a custom view or controller made for this nib are connected too.
				if (value.GetType ().Assembly != typeof (Nib).Assembly)
					ConnectOutlets (value, view ?? container, created, depth + 1);
			}
		}

		/// <summary>
		/// Applies what a nib's Interface Builder file sets beyond its outlets, when the owner's
		/// assembly embeds one as a resource named "*.NIBNAME.xib", on the views the owner's outlets
		/// point at: hidden="YES", a text field's cell title, and a table's columns (identifier,
		/// header title, data cell tag).
		/// </summary>
		public static void ApplyXib (string nibName, object owner)
		{
			var assembly = owner.GetType ().Assembly;
			var resource = assembly.GetManifestResourceNames ().FirstOrDefault (n => n.EndsWith ("." + nibName + ".xib", StringComparison.Ordinal));
			if (resource == null)
				return;
			System.Xml.Linq.XDocument xib;
			using (var stream = assembly.GetManifestResourceStream (resource))
				xib = System.Xml.Linq.XDocument.Load (stream);
			var byId = xib.Descendants ().Where (e => e.Attribute ("id") != null).ToDictionary (e => (string) e.Attribute ("id"));
			foreach (var outlet in xib.Descendants ("outlet")) {
				var prop = Outlets (owner).FirstOrDefault (p => p.Name == (string) outlet.Attribute ("property"));
				if (prop == null || !(prop.GetValue (owner) is NSView view) || !byId.TryGetValue ((string) outlet.Attribute ("destination") ?? "", out var element))
					continue;
				view.Hidden |= (string) element.Attribute ("hidden") == "YES";
				var title = element.Elements ("textFieldCell").FirstOrDefault (e => (string) e.Attribute ("key") == "cell")?.Attribute ("title");
				if (view is NSTextField field && title != null)
					field.StringValue = title.Value;
				if (!(view is NSTableView table))
					continue;
				foreach (var old in table.TableColumns ())
					table.RemoveColumn (old);
				foreach (var col in element.Descendants ("tableColumn")) {
					var column = new NSTableColumn ((string) col.Attribute ("identifier"));
					column.HeaderCell.StringValue = (string) col.Element ("tableHeaderCell")?.Attribute ("title") ?? "";
					column.DataCell.Tag = (int?) col.Element ("textFieldCell")?.Attribute ("tag") ?? 0;
					table.AddColumn (column);
				}
			}
		}

		/// <summary>Sends AwakeFromNib to the objects of the nib, the owner last.</summary>
		public static void Awake (List<NSObject> created, NSObject owner)
		{
			foreach (var obj in created)
				obj.AwakeFromNib ();
			if (owner != null)
				owner.AwakeFromNib ();
		}
	}
}
