/*
 * Native view registered as ProductDependencyItem; both the handle and nib-decoding constructors
 * run Initialize, which is empty.
 */
using System;

using Foundation;
using AppKit;

namespace MacInstaller
{
	[Register ("ProductDependencyItem")]
	public partial class ProductDependencyItem : NSView
	{
		public ProductDependencyItem (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public ProductDependencyItem (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		void Initialize ()
		{
		}
	}
}
