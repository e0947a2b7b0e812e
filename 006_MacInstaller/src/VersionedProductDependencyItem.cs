/*
 * A custom AppKit view, registered under its class name so a nib can create it; both native
 * construction paths run an empty Initialize hook.
 */
using System;
using Foundation;
using AppKit;

namespace MacInstaller
{
	[Register("VersionedProductDependencyItem")]
	public class VersionedProductDependencyItem : NSView
	{
		public VersionedProductDependencyItem(IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public VersionedProductDependencyItem (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		void Initialize ()
		{
		}
	}
}
