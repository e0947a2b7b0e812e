/*
 * Button that shows its own cursor: when Cursor is set, the button's visible area is registered as
 * a cursor rect for it; otherwise AppKit's default cursor handling applies.
 */
using System;
using Foundation;
using AppKit;
using CoreGraphics;

namespace MacInstaller {
	[Register ("ButtonWithCursor")]
	public class ButtonWithCursor : NSButton {
		#region Ctors

		public ButtonWithCursor (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public ButtonWithCursor (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		#endregion

		public NSCursor Cursor { get; set; }

		// Shared initialization code
		void Initialize ()
		{
		}

		/// <summary>
		/// AppKit calls this when it rebuilds cursor rects, so a new Cursor value takes effect at
		/// the next rebuild.
		/// </summary>
		public override void ResetCursorRects ()
		{
			if (Cursor != null)
				this.AddCursorRect (this.VisibleRect (), Cursor);
			else
				base.ResetCursorRects ();
		}
	}
}
