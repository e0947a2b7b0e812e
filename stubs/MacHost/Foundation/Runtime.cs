// Stand-in for the macOS host framework (headless, renders nothing).
// The bundle, notifications, run loop, timers, autorelease pools and the Spotlight query.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MacHost;

namespace Foundation
{
	/// <summary>
	/// The program's bundle: the NAME.app folder when the program lies in its Contents/MonoBundle,
	/// as on a Mac, else the program's folder; resources are found there or in its Resources folder.
	/// </summary>
	public class NSBundle : NSObject
	{
		NSBundle (string path) { BundlePath = path; }

		public static NSBundle MainBundle { get; } = new NSBundle (BundleOf (AppContext.BaseDirectory.TrimEnd (Path.DirectorySeparatorChar)));

		static string BundleOf (string folder)
		{
			var contents = Path.GetDirectoryName (folder);
			return Path.GetFileName (folder) == "MonoBundle" && Path.GetFileName (contents) == "Contents" ? Path.GetDirectoryName (contents) : folder;
		}

		public string BundlePath { get; }

		public string ResourcePath => Path.Combine (BundlePath, "Resources");

		public bool IsLoaded => true;

		public bool Load () => true;

		public string PathForImageResource (string name)
		{
			foreach (var ext in new[] { "", ".png", ".tiff", ".tif", ".jpg", ".icns", ".pdf" }) {
				var path = PathForResource (name + ext, null);
				if (path != null)
					return path;
			}
			return null;
		}

		public string PathForResource (string name, string ofType)
		{
			if (string.IsNullOrEmpty (name))
				return null;
			var file = string.IsNullOrEmpty (ofType) ? name : name + "." + ofType.TrimStart ('.');
			foreach (var dir in new[] { ResourcePath, BundlePath }) {
				var path = Path.Combine (dir, file);
				if (File.Exists (path))
					return path;
			}
			return null;
		}
	}

	public class NSNotification : NSObject
	{
		public NSNotification (string name, NSObject obj)
		{
			Name = name;
			Object = obj;
		}

		public string Name { get; }
		public NSObject Object { get; }
	}

	public class NSNotificationCenter : NSObject
	{
		sealed class Observer : NSObject
		{
			public NSString Name;
			public Action<NSNotification> Handler;
			public NSObject Sender;
		}

		readonly List<Observer> observers = new List<Observer> ();

		public static NSNotificationCenter DefaultCenter { get; } = new NSNotificationCenter ();

		public NSObject AddObserver (NSString aName, Action<NSNotification> notify, NSObject fromObject = null)
		{
			var observer = new Observer { Name = aName, Handler = notify, Sender = fromObject };
			lock (observers)
				observers.Add (observer);
			return observer;
		}

		internal void PostNotificationName (NSString aName, NSObject anObject)
		{
			List<Observer> matching;
			lock (observers)
				matching = observers.Where (o => (o.Name == null || o.Name.Equals (aName)) && (o.Sender == null || o.Sender == anObject)).ToList ();
			var notification = new NSNotification ((string) aName, anObject);
			foreach (var o in matching)
				o.Handler?.Invoke (notification);
		}
	}

	public class NSPredicate : NSObject
	{
		public static NSPredicate FromFormat (string predicateFormat) => new NSPredicate ();
	}

	public class NSMetadataItem : NSObject
	{
		public string Path => null;

		public NSObject ValueForAttribute (string key) => null;
	}

	/// <summary>A Spotlight query. There is no Spotlight index here: a query finds nothing.</summary>
	public class NSMetadataQuery : NSObject
	{
		public static NSString DidFinishGatheringNotification { get; } = new NSString ("NSMetadataQueryDidFinishGatheringNotification");

		public NSPredicate Predicate { get; set; }

		public nint ResultCount => 0;

		public NSObject[] Results => new NSObject[0];

		/// <summary>Reports the end of gathering (with no results) from the main loop.</summary>
		public bool StartQuery ()
		{
			HostLoop.BeginInvoke (() => NSNotificationCenter.DefaultCenter.PostNotificationName (DidFinishGatheringNotification, this));
			return true;
		}

		public void StopQuery () { }
	}

	public class NSAutoreleasePool : NSObject
	{
	}

	public class NSRunLoop : NSObject
	{
		public static NSRunLoop Main { get; } = new NSRunLoop ();
	}
}
