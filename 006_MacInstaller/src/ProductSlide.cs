/*
 * Slide view that hands first-click acceptance and mouse-up handling to the ProductSlideController
 * that attaches itself in AwakeFromNib.
 */
using System;

using Foundation;
using AppKit;

using Xamarin.Web.Installer;

namespace MacInstaller
{
	[Register ("ProductSlide")]
	public partial class ProductSlide : NSView
	{
		public ProductSlide (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public ProductSlide (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		/// <summary>
		/// References the view controller for this <see cref="ProductSlide" />.
		/// </summary>
		internal ProductSlideController Controller {
			get;
			set;
		}

		void Initialize ()
		{
		}

		/// <summary>
		/// The controller always returns true, so the click that activates the window also reaches
		/// the slide.
		/// </summary>
		public override bool AcceptsFirstMouse (NSEvent theEvent)
		{
			if (Controller != null)
				return Controller.AcceptsFirstMouse (theEvent);

			return base.AcceptsFirstMouse (theEvent);
		}

		public override void MouseUp (NSEvent theEvent)
		{
			if (Controller != null)
				Controller.MouseUp (theEvent);
		}
	}
}
