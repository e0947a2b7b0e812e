/*
 * View controller that loads the "ButtonWithCursor" nib from the main bundle and exposes its root
 * view typed as ButtonWithCursor.
 */
using System;
using Foundation;
using AppKit;
using CoreGraphics;

namespace MacInstaller {
	[Register ("ButtonWithCursorController")]
	public class ButtonWithCursorController : NSViewController {
		
		#region Constructors

		public ButtonWithCursorController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public ButtonWithCursorController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		public ButtonWithCursorController () : base ("ButtonWithCursor", NSBundle.MainBundle)
		{
			Initialize ();
		}

		#endregion

		new public ButtonWithCursor View {
			// The cast throws InvalidCastException if the nib's root view is not a
			// ButtonWithCursor.
			get { return (ButtonWithCursor)base.View; }
		}

		// Shared initialization code
		void Initialize ()
		{
		}
	}
}
