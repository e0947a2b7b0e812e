/*
 * Native window class registered for the license window nib; both constructors call an empty
 * Initialize hook.
 */
using System;

using AppKit;
using Foundation;
using CoreGraphics;

namespace MacInstaller
{
	[Register ("LicenseWindow")]
	public class LicenseWindow : NSWindow
	{
		public LicenseWindow (IntPtr handle)
			: base (handle)
		{
			Initialize ();
		}
		
		[Export ("initWithCoder:")]
		public LicenseWindow (NSCoder coder)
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
