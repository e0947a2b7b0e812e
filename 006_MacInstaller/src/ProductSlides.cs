/*
 * Container view registered as ProductSlides; the slides controller adds, hides and cycles the
 * slide subviews inside it.
 */
using System;

using Foundation;
using AppKit;

namespace MacInstaller
{
	[Register ("ProductSlides")]
	public partial class ProductSlides : NSView
	{
		public ProductSlides (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public ProductSlides (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		void Initialize ()
		{
		}
	}
}
