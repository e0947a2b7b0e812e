/*
 * Native view class registered for the Android SDK selection page; both the handle and coder
 * constructors call an empty Initialize hook.
 */
using System;

using AppKit;
using Foundation;
using CoreGraphics;

namespace MacInstaller
{
	[Register ("AndroidSdkSelectionInteraction")]
	public class AndroidSdkSelectionInteraction : NSView
	{
		public AndroidSdkSelectionInteraction (IntPtr handle)
			: base (handle)
		{
			Initialize ();
		}
		
		[Export ("initWithCoder:")]
		public AndroidSdkSelectionInteraction (NSCoder coder)
		    : base (coder)
		{
			Initialize ();
		}
		
		void Initialize ()
		{
		}
		
		void ReleaseDesignerOutlets ()
		{
		}
	}
}
