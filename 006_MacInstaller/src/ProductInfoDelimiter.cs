/*
 * Native view registered as ProductInfoDelimiter that keeps a back-reference to its controller,
 * which the controller assigns in its own AwakeFromNib.
 */
using System;

using Foundation;
using AppKit;

namespace MacInstaller
{
	[Register ("ProductInfoDelimiter")]
	public partial class ProductInfoDelimiter : NSView
	{
		public ProductInfoDelimiter (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public ProductInfoDelimiter (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		/// <summary>
		/// References the view controller for this <see cref="ProductInfoDelimiter" />.
		/// </summary>
		internal ProductInfoDelimiterController Controller {
			get;
			set;
		}

		void Initialize ()
		{
		}
	}
}
