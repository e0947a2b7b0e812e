// Stand-in for the macOS host framework (headless, renders nothing).
// Responders, views and view controllers. Views keep their frame, visibility and subviews.
using System;
using System.Collections.Generic;
using CoreGraphics;
using Foundation;
using MacHost;

namespace AppKit
{
	public class NSResponder : NSObject
	{
		public NSResponder () { }
		protected NSResponder (IntPtr handle) : base (handle) { }
		protected NSResponder (NSCoder coder) : base (coder) { }

		public virtual bool BecomeFirstResponder () => true;
		public virtual void MouseUp (NSEvent theEvent) { }
		public virtual void MouseEntered (NSEvent theEvent) { }
		public virtual void CursorUpdate (NSEvent theEvent) { }
	}

	public class NSView : NSResponder
	{
		readonly List<NSView> subviews = new List<NSView> ();
		readonly List<NSTrackingArea> trackingAreas = new List<NSTrackingArea> ();
		NSLayoutDimension heightAnchor;

		public NSView () { }
		public NSView (CGRect frameRect) { Frame = frameRect; }
		public NSView (IntPtr handle) : base (handle) { }
		public NSView (NSCoder coder) : base (coder) { }

		/// <summary>The controller whose view this is (set when a controller loads or is given it).</summary>
		internal NSViewController OwningController { get; set; }

		internal NSWindow OwningWindow { get; set; }

		public virtual CGRect Frame { get; set; }

		/// <summary>
		/// The origin is always 0,0 and setting Bounds resizes the frame here, unlike AppKit, where
		/// bounds are the view's own coordinate system and setting them leaves the frame alone.
		/// </summary>
		public virtual CGRect Bounds {
			get { return new CGRect (0, 0, Frame.Width, Frame.Height); }
			set { Frame = new CGRect (Frame.X, Frame.Y, value.Width, value.Height); }
		}

		public virtual bool Hidden { get; set; }
		public virtual bool NeedsDisplay { get; set; }
		public virtual bool WantsLayer { get; set; }
		public virtual string ToolTip { get; set; }
		public virtual nint Tag { get; set; }

		public NSView[] Subviews => subviews.ToArray ();

		public NSView Superview { get; private set; }

		public NSWindow Window {
			get {
				for (var v = this; v != null; v = v.Superview)
					if (v.OwningWindow != null)
						return v.OwningWindow;
				return null;
			}
		}

		public NSScrollView EnclosingScrollView {
			get {
				for (var v = Superview; v != null; v = v.Superview)
					if (v is NSScrollView scroll)
						return scroll;
				return null;
			}
		}

		/// <summary>Animations happen at once: the animator is the view itself.</summary>
		public NSView Animator => this;

		public NSLayoutDimension HeightAnchor => heightAnchor ?? (heightAnchor = new NSLayoutDimension (this));

		public virtual void AddSubview (NSView aView)
		{
			if (aView == null || aView == this)
				return;
			aView.RemoveFromSuperview ();
			subviews.Add (aView);
			aView.Superview = this;
		}

		public virtual void RemoveFromSuperview ()
		{
			if (Superview != null)
				Superview.subviews.Remove (this);
			Superview = null;
		}

		public void RemoveFromSuperviewWithoutNeedingDisplay () => RemoveFromSuperview ();

		public void SetFrameOrigin (CGPoint newOrigin) => Frame = new CGRect (newOrigin, Frame.Size);

		public void SetFrameSize (CGSize newSize) => Frame = new CGRect (Frame.Location, newSize);

		/// <summary>
		/// Always the whole bounds, unlike AppKit, which clips the rectangle to enclosing scroll
		/// views and the window.
		/// </summary>
		public CGRect VisibleRect () => Bounds;

		/// <summary>
		/// DrawRect is never called from here, unlike AppKit, where Display draws the view at once.
		/// </summary>
		public void Display () { }

		public void UpdateConstraintsForSubtreeIfNeeded () { }

		public virtual void DrawRect (CGRect dirtyRect) { }

		public virtual void ViewWillDraw () { }

		public virtual bool IsFlipped => false;

		public virtual bool AcceptsFirstMouse (NSEvent theEvent) => false;

		public virtual void ResetCursorRects () { }

		public void AddCursorRect (CGRect aRect, NSCursor cursor) { }

		public void AddTrackingArea (NSTrackingArea trackingArea)
		{
			if (trackingArea != null)
				trackingAreas.Add (trackingArea);
		}

		public virtual void SetValueForKey (NSObject value, NSString key) { }
	}

	public class NSViewController : NSResponder
	{
		NSView view;
		bool loading;

		public NSViewController () { }
		public NSViewController (IntPtr handle) : base (handle) { }
		public NSViewController (NSCoder coder) : base (coder) { }

		public NSViewController (string nibNameOrNull, NSBundle nibBundleOrNull)
		{
			NibName = nibNameOrNull;
		}

		public string NibName { get; private set; }

		/// <summary>Loads the nib on first use, as AppKit does.</summary>
		public virtual NSView View {
			get {
				if (view == null && !loading)
					LoadViewFromNib ();
				return view;
			}
			set {
				if (view != null && view.OwningController == this)
					view.OwningController = null;
				view = value;
				if (view != null)
					view.OwningController = this;
			}
		}

		public virtual void ViewDidLoad () { }
		public virtual void ViewDidLayout () { }
		public virtual void ViewDidAppear () { }

		/// <summary>
		/// The view is an instance of the class registered under the nib name (else of the type
		/// the controller's View property declares); outlets get new objects placed in it.
		/// </summary>
		void LoadViewFromNib ()
		{
			loading = true;
			try {
				var type = Nib.FindRegisteredType (NibName, typeof (NSView), GetType ().Assembly)
					?? Nib.ExpectedType (this, "View", typeof (NSView));
				var newView = (NSView) Nib.Create (type);
				View = newView;
				var created = new List<NSObject> ();
				Nib.ConnectOutlets (this, newView, created);
				if (newView.GetType ().Assembly != typeof (NSView).Assembly)
					Nib.ConnectOutlets (newView, newView, created);
				Nib.ApplyXib (NibName, this);
				created.Insert (0, newView);
				Nib.Awake (created, this);
			} finally {
				loading = false;
			}
			ViewDidLoad ();
		}
	}

	/// <summary>A layout anchor; constraints are recorded and have no effect.</summary>
	public class NSLayoutDimension : NSObject
	{
		readonly NSView view;

		internal NSLayoutDimension (NSView view) { this.view = view; }

		/// <summary>
		/// The constant is dropped and activating the constraint changes no frame, unlike AppKit,
		/// where it fixes the view's height.
		/// </summary>
		public NSLayoutConstraint ConstraintEqualToConstant (nfloat c) => new NSLayoutConstraint ();
	}

	public class NSLayoutConstraint : NSObject
	{
		public bool Active { get; set; }
	}

	[Flags]
	public enum NSTrackingAreaOptions : ulong
	{
		MouseEnteredAndExited = 0x01,
		MouseMoved = 0x02,
		CursorUpdate = 0x04,
		ActiveWhenFirstResponder = 0x10,
		ActiveInKeyWindow = 0x20,
		ActiveInActiveApp = 0x40,
		ActiveAlways = 0x80,
	}

	public class NSTrackingArea : NSObject
	{
		public NSTrackingArea (CGRect rect, NSTrackingAreaOptions options, NSObject owner, NSDictionary userInfo)
		{
		}
	}

	public enum NSEventType : ulong
	{
		LeftMouseDown = 1,
		LeftMouseUp = 2,
		RightMouseDown = 3,
		RightMouseUp = 4,
		MouseMoved = 5,
		MouseEntered = 8,
		MouseExited = 9,
		KeyDown = 10,
		KeyUp = 11,
		CursorUpdate = 17,
	}

	public class NSEvent : NSObject
	{
		public NSEvent (NSEventType type) { Type = type; }

		public NSEventType Type { get; }
	}

	public class NSCursor : NSObject
	{
		public static NSCursor PointingHandCursor { get; } = new NSCursor ();
	}

	public class NSAnimationContext : NSObject
	{
		public double Duration { get; set; }

		/// <summary>Runs the changes at once, then the completion handler.</summary>
		public static void RunAnimation (Action<NSAnimationContext> changes, Action completionHandler = null)
		{
			changes?.Invoke (new NSAnimationContext ());
			completionHandler?.Invoke ();
		}
	}

	public class NSGraphicsContext : NSObject
	{
		public static NSGraphicsContext CurrentContext { get; } = new NSGraphicsContext ();

		public CGContext GraphicsPort { get; } = new CGContext ();
	}

	public class NSBezierPath : NSObject
	{
		/// <summary>
		/// Nothing is filled, unlike AppKit, which paints the rectangle with the current fill
		/// colour.
		/// </summary>
		public static void FillRect (CGRect rect) { }
	}
}
