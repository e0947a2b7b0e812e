/*
 * Plain native view registered as ProductDetails for nib use; its handle and coder constructors
 * run an empty Initialize.
 */
using System;

using Foundation;
using AppKit;

namespace MacInstaller
{
	[Register ("ProductDetails")]
	public class ProductDetails : NSView
	{
		public ProductDetails (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public ProductDetails (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		void Initialize ()
		{
		}
	}
}
