/*
 * A nib-loaded view that hands first-mouse and mouse-up events to an optional controller.
 */
using System;

using Foundation;
using AppKit;

namespace MacInstaller
{
	[Register ("ProductInfo")]
	public class ProductInfo : NSView
	{
		public ProductInfo (IntPtr handle) : base (handle)
		{

			Initialize ();
		}

		[Export ("initWithCoder:")]
		public ProductInfo (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		internal ProductInfoController Controller{ get; set; }

		void Initialize ()
		{
		}

		#region AppKit.NSView implementation
		public override bool AcceptsFirstMouse (NSEvent theEvent)
		{
			// When a controller is set, its answer replaces the NSView default.
			if (Controller != null) {
				return Controller.AcceptsFirstMouse (theEvent);
			}
			return base.AcceptsFirstMouse (theEvent);
		}

		public override void MouseUp (NSEvent theEvent)
		{
			// Without a controller the mouse-up is dropped, because the base handler is never
			// called.
			if (Controller != null) {
				Controller.MouseUp (theEvent);
			}
		}
		#endregion

		void ReleaseDesignerOutlets ()
		{
		}
	}
}
