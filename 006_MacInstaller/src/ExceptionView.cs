/*
 * Native view class registered for the ExceptionView nib; both constructors call an empty
 * Initialize hook.
 */
using System;

using AppKit;
using Foundation;
using CoreGraphics;

namespace MacInstaller
{
	[Register ("ExceptionView")]
	public class ExceptionView : NSView
	{
		public ExceptionView (IntPtr handle)
			: base (handle)
		{
			Initialize ();
		}
		
		[Export ("initWithCoder:")]
		public ExceptionView (NSCoder coder)
		    : base (coder)
		{
			Initialize ();
		}
		
		void Initialize ()
		{
		}
	}
}
