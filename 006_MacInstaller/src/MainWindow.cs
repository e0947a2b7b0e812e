/*
 * Native window class registered for the main window nib; both constructors call an empty
 * Initialize hook.
 */
using System;

using AppKit;
using Foundation;
using CoreGraphics;

namespace MacInstaller
{
	[Register ("MainWindow")]
	public class MainWindow : NSWindow
	{
		public MainWindow (IntPtr handle)
			: base (handle)
		{
			Initialize ();
		}
		
		[Export ("initWithCoder:")]
		public MainWindow (NSCoder coder)
		    : base (coder)
		{
			Initialize ();
		}
		
		void Initialize ()
		{
		}
		
		void ReleaseDesignerOutlets()
		{
		}
	}
}
