using System;

using Foundation;
using AppKit;
using Mono.Unix;
using Xamarin.Web.Installer;

namespace MacInstaller
{
	[Register ("ProductInfoDelimiterController")]
	public partial class ProductInfoDelimiterController : NSViewController
	{
		string text;

		public string Text {
			get {
				return Info != null ? Info.StringValue :
					(text != null ? text : string.Empty);
			}
			// Before the outlets are connected the value is cached and applied in AwakeFromNib.
			set {
				if (Info == null) {
					text = value;
					return;
				}

				RunOnMainThread (() => {
					Info.StringValue = value;
					Info.SizeToFit ();

					// The line starts 8 points right of the fitted label and stretches to the
					// superview's right edge, e.g. a label ending at 120 in a 400-wide parent
					// gives a line from 128 that is 272 wide.
					var left = Info.Frame.Right + 8;
					var width = Info.Superview.Bounds.Right - left;

					Line.Frame = new CoreGraphics.CGRect (left, Line.Frame.Y, width, Line.Frame.Height);
				});
			}
		}

		/// <summary>
		/// Gets the view controller's view.
		/// </summary>
		/// <value>The view.</value>
		public new ProductInfoDelimiter View {
			get {
				return (ProductInfoDelimiter)base.View;
			}
		}

		/// <summary>
		/// Called when created from unmanaged code
		/// </summary>
		/// <param name="handle">Handle.</param>
		public ProductInfoDelimiterController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		/// <summary>
		/// Called when created directly from a XIB file
		/// </summary>
		/// <param name="coder">Coder.</param>
		[Export ("initWithCoder:")]
		public ProductInfoDelimiterController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		public ProductInfoDelimiterController () : base ("ProductInfoDelimiter", NSBundle.MainBundle)
		{
			Initialize ();
		}

		void Initialize ()
		{
		}

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();

			View.Controller = this;

			// Replays text that was set before the outlets existed so the label and line get laid
			// out; with none set, the label is empty.
			Text = text ?? String.Empty;
		}

		void RunOnMainThread (Action code)
		{
			using (ThreadWrapper.Get ())
			{
				InvokeOnMainThread (delegate {
					code.Invoke ();
				});
			}
		}
	}
}
