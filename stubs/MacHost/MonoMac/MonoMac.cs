// Stand-in for the macOS host framework (headless, renders nothing).
// The older MonoMac names, as a few files still use them. They map onto the same objects as
// AppKit/Foundation: classes derive from those, value types are converted, and enum members are
// constants of the AppKit enums. Geometry in this API is float-based (System.Drawing).
using System;
using System.Drawing;

namespace MonoMac
{
	static class NamespaceMarker { }
}

namespace MonoMac.CoreGraphics
{
	static class NamespaceMarker { }
}

namespace MonoMac.Foundation
{
	public class RegisterAttribute : global::Foundation.RegisterAttribute
	{
		public RegisterAttribute () { }
		public RegisterAttribute (string name) : base (name) { }
	}

	public class ExportAttribute : global::Foundation.ExportAttribute
	{
		public ExportAttribute () { }
		public ExportAttribute (string selector) : base (selector) { }
	}

	public class OutletAttribute : global::Foundation.OutletAttribute
	{
		public OutletAttribute () { }
		public OutletAttribute (string name) : base (name) { }
	}

	public class NSCoder : global::Foundation.NSCoder
	{
	}

	/// <summary>
	/// A static class with only MainBundle, which hands back the Foundation bundle, unlike
	/// MonoMac's NSBundle, a class of bundle objects with instance members.
	/// </summary>
	public static class NSBundle
	{
		public static global::Foundation.NSBundle MainBundle => global::Foundation.NSBundle.MainBundle;
	}
}

namespace MonoMac.AppKit
{
	/// <summary>An event, wrapping the AppKit one.</summary>
	public sealed class NSEvent
	{
		/// <summary>
		/// Wraps the AppKit event and exposes only its Type, unlike MonoMac's NSEvent, an NSObject
		/// subclass that also gives location, modifier flags and more.
		/// </summary>
		internal NSEvent (global::AppKit.NSEvent e) { Event = e; }

		internal global::AppKit.NSEvent Event { get; }

		public global::AppKit.NSEventType Type => Event.Type;
	}

	/// <summary>An image, wrapping (and converting to and from) the AppKit one.</summary>
	public sealed class NSImage
	{
		readonly global::AppKit.NSImage image;

		NSImage (global::AppKit.NSImage image) { this.image = image; }

		public SizeF Size => image.Size;

		public static implicit operator NSImage (global::AppKit.NSImage image) => image == null ? null : new NSImage (image);
		public static implicit operator global::AppKit.NSImage (NSImage image) => image?.image;
	}

	public class NSView : global::AppKit.NSView
	{
		public NSView () { }
		public NSView (IntPtr handle) : base (handle) { }
		public NSView (global::Foundation.NSCoder coder) : base (coder) { }

		public virtual void DrawRect (RectangleF dirtyRect) { }

		public override void DrawRect (global::CoreGraphics.CGRect dirtyRect) => DrawRect ((RectangleF) dirtyRect);

		public virtual bool AcceptsFirstMouse (NSEvent theEvent) => false;

		public override bool AcceptsFirstMouse (global::AppKit.NSEvent theEvent) => AcceptsFirstMouse (new NSEvent (theEvent));

		/// <summary>
		/// Empty by default, unlike AppKit, whose NSResponder passes an unhandled mouseUp: on to
		/// the next responder.
		/// </summary>
		public virtual void MouseUp (NSEvent theEvent) { }

		public override void MouseUp (global::AppKit.NSEvent theEvent) => MouseUp (new NSEvent (theEvent));
	}

	public class NSViewController : global::AppKit.NSViewController
	{
		public NSViewController () { }
		public NSViewController (IntPtr handle) : base (handle) { }
		public NSViewController (global::Foundation.NSCoder coder) : base (coder) { }
		public NSViewController (string nibNameOrNull, global::Foundation.NSBundle nibBundleOrNull) : base (nibNameOrNull, nibBundleOrNull) { }

		public virtual void MouseUp (NSEvent theEvent) { }

		public override void MouseUp (global::AppKit.NSEvent theEvent) => MouseUp (new NSEvent (theEvent));
	}

	public class NSButton : global::AppKit.NSButton { }

	public class NSTextField : global::AppKit.NSTextField { }

	public class NSImageView : global::AppKit.NSImageView { }

	public static class NSCellStateValue
	{
		public const global::AppKit.NSCellStateValue Off = global::AppKit.NSCellStateValue.Off;
		public const global::AppKit.NSCellStateValue On = global::AppKit.NSCellStateValue.On;
	}

	public static class NSEventType
	{
		public const global::AppKit.NSEventType LeftMouseUp = global::AppKit.NSEventType.LeftMouseUp;
	}

	public static class NSTextAlignment
	{
		public const global::AppKit.NSTextAlignment Left = global::AppKit.NSTextAlignment.Left;
		public const global::AppKit.NSTextAlignment Center = global::AppKit.NSTextAlignment.Center;
	}

	public static class NSImageFrameStyle
	{
		public const global::AppKit.NSImageFrameStyle None = global::AppKit.NSImageFrameStyle.None;
	}

	public static class NSColor
	{
		public static global::AppKit.NSColor Black => global::AppKit.NSColor.Black;
		public static global::AppKit.NSColor LightGray => global::AppKit.NSColor.LightGray;
	}
}
