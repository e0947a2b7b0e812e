/*
 * Mouse surface of a selectable product entry. It forwards first-mouse queries and mouse-up events
 * to the SelectableProductController that assigns itself as Controller in AwakeFromNib. Until that
 * assignment it gives AppKit's default first-mouse answer and ignores mouse-ups.
 */
using System;

using MonoMac.Foundation;
using MonoMac.AppKit;

namespace MacInstaller
{
	[Register ("SelectableProduct")]
	public class SelectableProduct : NSView
	{
		SelectableProductController controller;

		internal SelectableProductController Controller {
			get { return controller; }
			set { controller = value; }
		}
		
		// Called when created from unmanaged code
		public SelectableProduct (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public SelectableProduct (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		void Initialize ()
		{
		}

		public override bool AcceptsFirstMouse (NSEvent theEvent)
		{
			if (Controller != null)
				return Controller.AcceptsFirstMouse (theEvent);

			return base.AcceptsFirstMouse (theEvent);
		}

		public override void MouseUp (NSEvent theEvent)
		{
			if (Controller != null)
				Controller.MouseUp (theEvent);
		}

		void ReleaseDesignerOutlets ()
		{
		}
	}
}
