/*
 * Button that shows its Cursor over its whole visible area when one is set, and otherwise keeps
 * AppKit's default cursor rectangles.
 */
using System;

using AppKit;
using Foundation;

namespace MacInstaller
{
	[Register ("ButtonWithCursor")]
	public class ButtonWithCursor : NSButton
	{
		public ButtonWithCursor (IntPtr handle)
			: base (handle)
		{
			Initialize ();
		}
		
		[Export ("initWithCoder:")]
		public ButtonWithCursor (NSCoder coder)
		    : base (coder)
		{
			Initialize ();
		}

		void Initialize ()
		{
		}

		public NSCursor Cursor {
			get;
			set;
		}

		public override void ResetCursorRects ()
		{
			if (Cursor != null)
				this.AddCursorRect (VisibleRect (), Cursor);
			else
				base.ResetCursorRects ();
		}
	}
}
