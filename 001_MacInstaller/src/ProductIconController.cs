/*
 * Owns a ProductIcon tile loaded from the ProductIcon nib and exposes setters for its icon,
 * overlay, name, version and orientation. Each setter wraps its work in ThreadWrapper.Get and
 * applies outlet and view changes on the main thread through InvokeOnMainThread. It then marks the
 * tile with NeedsReflow so that the next draw lays it out again. Passing redraw as true also calls
 * Redraw, which only flags the view for display, whereas Reflow lays the tile out at once.
 */
using System;

using MonoMac.AppKit;
using MonoMac.Foundation;
using MonoMac.CoreGraphics;

using Xamarin.Web.Installer;
using System.Drawing;

namespace MacInstaller
{
	[Register ("ProductIconController")]
	public class ProductIconController : NSViewController
	{
		#region Outlets
		[Outlet]
		NSImageView Icon {
			get;
			set;
		}

		[Outlet]
		NSTextField Name {
			get;
			set;
		}
		
		[Outlet]
		NSTextField Version {
			get;
			set;
		}
		
		[Outlet]
		NSImageView OverlayView {
			get;
			set;
		}
		#endregion

		#region Computed Properties
		public new ProductIcon View {
			get { return (ProductIcon)base.View; }
		}
		#endregion
		
		#region Constructors
		// Called when created from unmanaged code
		public ProductIconController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public ProductIconController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		public ProductIconController () : this(false)
		{
			Initialize ();
		}

		/// <summary>
		/// Reading View loads the nib, so the outlets are connected before Initialize runs.
		/// </summary>
		public ProductIconController (bool horizontal) : base("ProductIcon", NSBundle.MainBundle)
		{
			View.Horizontal = horizontal;
			Initialize ();
		}
		#endregion
		
		#region Private Methods
		/// <summary>
		/// Does nothing while the Icon outlet is not connected, which is the case before the nib
		/// has loaded.
		/// </summary>
		void Initialize ()
		{
			using (ThreadWrapper.Get ()) {
			if (Icon == null)
				return;

			InvokeOnMainThread (delegate {
				Icon.ImageFrameStyle = NSImageFrameStyle.None;
			});
		}
		}
		#endregion

		#region Public Methods
		public void Redraw ()
		{
			using (ThreadWrapper.Get ()) {
				InvokeOnMainThread (delegate {
					View.NeedsDisplay = true;
				});
			}
		}

		public void Reflow ()
		{
			using (ThreadWrapper.Get ()) {
				InvokeOnMainThread (delegate {
					View.Reflow ();
				});
			}
		}
		
		public void SetIcon (NSImage image, bool redraw = false)
		{
			using (ThreadWrapper.Get ()) {
				if (image == null)
					return;

				InvokeOnMainThread (delegate {
					Icon.Image = image;
					// The icon frame keeps its origin but takes the image's size, so the next
					// reflow measures the new image.
					Icon.Frame = new RectangleF (Icon.Frame.X, Icon.Frame.Y, image.Size.Width, image.Size.Height);
					View.NeedsReflow = true;
				});

				if (redraw)
					Redraw ();
			}
		}

		public void SetIcon (System.Drawing.Bitmap image, bool redraw = false)
		{
			// A null bitmap is ignored and the current icon stays in place, as in the NSImage
			// overload.
			if (image == null)
				return;
			SetIcon (image.AsNSImage (), redraw);
		}

		public void SetOverlay (NSImage image, bool redraw = false)
		{
			using (ThreadWrapper.Get ()) {
				InvokeOnMainThread (delegate {
					View.Overlay = image;
					View.NeedsReflow = true;
				});
				
				if (redraw)
					Redraw ();
			}
		}

		public void SetOverlay (System.Drawing.Bitmap image, bool redraw = false)
		{
			SetOverlay (image.AsNSImage (), redraw);
		}

		public void SetName (string name, bool redraw = false)
		{
			using (ThreadWrapper.Get ()) {
				InvokeOnMainThread (delegate {
					Name.StringValue = name;
					// Null or empty text hides the label. ProductIcon's reflow then also leaves it
					// out of the layout, because it checks the label's text.
					if (string.IsNullOrEmpty (name))
						Name.Hidden = true;
					else
						Name.Hidden = false;
					View.NeedsReflow = true;
				});

				if (redraw)
					Redraw ();
			}
		}

		public void SetVersion (string version, bool redraw = false)
		{
			using (ThreadWrapper.Get ()) {
				InvokeOnMainThread (delegate {
					Version.StringValue = version;
					if (string.IsNullOrEmpty (version))
						Version.Hidden = true;
					else
						Version.Hidden = false;
					View.NeedsReflow = true;
				});

				if (redraw)
					Redraw ();
			}
		}

		public void MakeHorizontal (bool redraw = false)
		{
			SetHorizontal (true, redraw);
		}
		
		public void MakeVertical (bool redraw = false)
		{
			SetHorizontal (false, redraw);
		}
		
		void SetHorizontal (bool horizontal, bool redraw)
		{
			using (ThreadWrapper.Get ()) {
				InvokeOnMainThread (delegate {
					// The flag is raised only when the orientation actually changes, so setting
					// the same value again triggers no relayout.
					if (View.Horizontal != horizontal) {
						View.Horizontal = horizontal;
						View.NeedsReflow = true;
					}
				});

				if (redraw)
					Redraw ();
			}
		}
		#endregion
	}
}
