// Stand-in for the macOS host framework (headless, renders nothing).
// Windows and window controllers. A window is "open" from the moment it is ordered front until
// it is closed; the console commands work on the open windows.
using System;
using System.Collections.Generic;
using System.Linq;
using CoreGraphics;
using Foundation;
using MacHost;

namespace AppKit
{
	[Flags]
	public enum NSWindowStyle : ulong
	{
		Borderless = 0,
		Titled = 1 << 0,
		Closable = 1 << 1,
		Miniaturizable = 1 << 2,
		Resizable = 1 << 3,
	}

	public class NSWindow : NSResponder
	{
		static readonly List<NSWindow> openWindows = new List<NSWindow> ();
		NSView contentView;

		public NSWindow ()
		{
			ContentView = new NSView ();
		}

		public NSWindow (IntPtr handle) : base (handle)
		{
			ContentView = new NSView ();
		}

		public NSWindow (NSCoder coder) : base (coder)
		{
			ContentView = new NSView ();
		}

		/// <summary>Open windows, the most recently ordered front last.</summary>
		internal static List<NSWindow> OpenWindows {
			get {
				lock (openWindows)
					return openWindows.ToList ();
			}
		}

		internal NSWindowController Controller { get; set; }

		public string Title { get; set; } = "";

		public NSColor BackgroundColor { get; set; }

		public NSWindowStyle StyleMask { get; set; } = NSWindowStyle.Titled | NSWindowStyle.Closable | NSWindowStyle.Resizable;

		public CGRect Frame { get; set; }

		public NSView ContentView {
			get { return contentView; }
			set {
				if (contentView != null)
					contentView.OwningWindow = null;
				contentView = value;
				if (contentView != null)
					contentView.OwningWindow = this;
			}
		}

		public bool IsVisible {
			get {
				lock (openWindows)
					return openWindows.Contains (this);
			}
		}

		public void MakeKeyAndOrderFront (NSObject sender)
		{
			lock (openWindows) {
				openWindows.Remove (this);
				openWindows.Add (this);
			}
			Console.WriteLine ("[host] window shown: \"{0}\" (type 'windows' to see it)", Title);
		}

		public void Center () { }

		public virtual void Close ()
		{
			bool wasOpen;
			lock (openWindows)
				wasOpen = openWindows.Remove (this);
			if (wasOpen)
				Console.WriteLine ("[host] window closed: \"{0}\"", Title);
		}
	}

	public class NSWindowController : NSResponder
	{
		NSWindow window;
		bool loading;

		public NSWindowController () { }
		public NSWindowController (IntPtr handle) : base (handle) { }
		public NSWindowController (NSCoder coder) : base (coder) { }

		public NSWindowController (string windowNibName)
		{
			WindowNibName = windowNibName;
		}

		string WindowNibName { get; }

		public bool IsWindowLoaded {
			get { return window != null; }
		}

		/// <summary>Loads the nib on first use, as AppKit does.</summary>
		public virtual NSWindow Window {
			get {
				if (window == null && !loading && WindowNibName != null)
					LoadWindowFromNib ();
				return window;
			}
			set {
				window = value;
				if (window != null)
					window.Controller = this;
			}
		}

		public virtual void WindowDidLoad () { }

		public virtual void ShowWindow (NSObject sender)
		{
			Window?.MakeKeyAndOrderFront (sender);
		}

		/// <summary>
		/// The window is an instance of the class registered under the nib name (else of the type
		/// the controller's Window property declares); outlet views go into its content view.
		/// </summary>
		void LoadWindowFromNib ()
		{
			loading = true;
			try {
				var type = Nib.FindRegisteredType (WindowNibName, typeof (NSWindow), GetType ().Assembly)
					?? Nib.ExpectedType (this, "Window", typeof (NSWindow));
				var newWindow = (NSWindow) Nib.Create (type);
				Window = newWindow;
				var created = new List<NSObject> ();
				Nib.ConnectOutlets (this, newWindow.ContentView, created);
				if (newWindow.GetType ().Assembly != typeof (NSWindow).Assembly)
					Nib.ConnectOutlets (newWindow, newWindow.ContentView, created);
				Nib.ApplyXib (WindowNibName, this);
				created.Insert (0, newWindow);
				Nib.Awake (created, this);
			} finally {
				loading = false;
			}
			WindowDidLoad ();
		}
	}
}
