/*
 * Product row view that passes first-mouse questions and mouse-up events to its
 * ProductInfoController when one is attached, so a click anywhere on the row can toggle it.
 */
using System;
using Foundation;
using AppKit;
using CoreGraphics;

namespace MacInstaller {
	[Register ("ProductInfo")]
	public class ProductInfo : NSView {

		#region Ctors

		public ProductInfo (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public ProductInfo (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		#endregion

		/// <summary>
		/// Set by ProductInfoController.AwakeFromNib; until then the view falls back to default
		/// behaviour.
		/// </summary>
		internal ProductInfoController Controller { get; set; }

		// Shared initialization code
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
			// Without a controller the event is dropped rather than passed to base.
			if (Controller != null)
				Controller.MouseUp (theEvent);
		}

		void ReleaseDesignerOutlets ()
		{
		}
	}
}
