/*
 * View controller that loads the ButtonWithCursor nib from the main bundle through its
 * parameterless constructor and exposes the root view typed as ButtonWithCursor; the cast throws
 * for another view class.
 */
using System;

using AppKit;
using Foundation;
using CoreGraphics;

namespace MacInstaller
{
	[Register ("ButtonWithCursorController")]
	public class ButtonWithCursorController : NSViewController
	{
		public ButtonWithCursorController (IntPtr handle)
			: base (handle)
		{
			Initialize ();
		}
		
		[Export ("initWithCoder:")]
		public ButtonWithCursorController (NSCoder coder)
		    : base (coder)
		{
			Initialize ();
		}
		
		public ButtonWithCursorController ()
		    : base ("ButtonWithCursor", NSBundle.MainBundle)
		{
			Initialize ();
		}

		void Initialize ()
		{
		}

		public new ButtonWithCursor View {
			get { return (ButtonWithCursor) base.View; }
		}
	}
}
