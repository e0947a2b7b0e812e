/*
 * Lays out a product tile made of an icon, a name label, a version label and an optional overlay
 * badge, with the labels either beside the icon or stacked under it. Layout is lazy: outside
 * changes set NeedsReflow, and the next ViewWillDraw or DrawRect calls Reflow, which runs the
 * horizontal or vertical pass and clears the flag. Each pass sizes the labels to their text, sets
 * the view's own frame size, positions the subviews, and ends by placing the overlay against the
 * icon's frame.
 */
using System;
using System.Drawing;
using System.IO.Compression;

using MonoMac.Foundation;
using MonoMac.AppKit;
using Xamarin.Web.Installer;
using MonoMac;

namespace MacInstaller
{
	[Register ("ProductIcon")]
	public class ProductIcon : NSView
	{
		const float HORIZONTAL_SPACING = 5.0f;
		const float VERTICAL_SPACING = 0.0f;

		#region Private Variables
		bool horizontal;
		NSImage overlay;
		bool needsReflow;
		#endregion
		
		#region Computed Properties
		public bool Horizontal
		{
			get { return horizontal; }
			set { horizontal = value; }
		}

		public NSImage Overlay
		{
			get { return overlay; }
			set { overlay = value; }
		}
		
		/// <summary>
		/// Returning false keeps AppKit's bottom-left origin, so a larger Y moves a subview up;
		/// every origin computed below relies on this.
		/// </summary>
		public override bool IsFlipped {
			get {
				return false;
			}
		}

		public bool NeedsReflow
		{
			get { return needsReflow; }
			set { needsReflow = value; }
		}
		#endregion

		#region Constructors
		// Called when created from unmanaged code
		public ProductIcon (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public ProductIcon (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		#endregion
		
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
		
		#region Private Methods

		// Shared initialization code
		void Initialize ()
		{
			NeedsReflow = true;
		}

		public override void ViewWillDraw ()
		{
			base.ViewWillDraw ();

			if (NeedsReflow)
				Reflow ();
		}
		
		public override void DrawRect (RectangleF dirtyRect)
		{
			if (NeedsReflow)
				Reflow ();
			
			base.DrawRect (dirtyRect);
		}
		
		public void Reflow ()
		{
			if (Horizontal)
				ReflowHorizontally ();
			else
				ReflowVertically ();
			
			NeedsReflow = false;
		}
		
		/// <summary>
		/// A null Overlay hides the badge; otherwise the badge is shown with its right edge 4
		/// points inside the icon's right edge. Example: icon at X 21 and 48 wide, badge 16 wide,
		/// gives X = 21 + 48 - 16 - 4 = 49.
		/// </summary>
		void PlaceOverlay (RectangleF imageRect)
		{
			NSImage overlay = this.Overlay;

			if (overlay == null) {
				OverlayView.Hidden = true;
				return;
			}

			OverlayView.Image = overlay;
			PointF origin = new PointF (imageRect.X + imageRect.Width - overlay.Size.Width - 4, overlay.Size.Height);
			OverlayView.SetFrameOrigin (origin);
			OverlayView.Hidden = false;
		}

		void ReflowHorizontally ()
		{
			float height = 0;
			float nameAndVersionHeight = 0;
			var superview = this.Superview;
			// Width starts at the superview's width (0 with no superview), is raised to the icon
			// width only if that is larger, then grows by each non-empty label's width plus
			// spacing. Example: superview 300 wide, 64x64 icon, name 80x17, version 40x14 gives
			// 300 + 85 + 45 = 430 wide and max(64, 17 + 14) = 64 high.
			float width = superview == null ? 0 : superview.Frame.Size.Width;
			var nameSize = SizeF.Empty;
			var versionSize = SizeF.Empty;
			var imageSize = SizeF.Empty;
			var image = Icon.Image;

			if (image != null) {
				imageSize = image.Size;
				height = imageSize.Height;
				
				if (imageSize.Width > width)
					width = imageSize.Width;
			}
			
			if (!string.IsNullOrEmpty (Name.StringValue)) {
				Name.SizeToFit ();
				nameSize = Name.Frame.Size;
				nameAndVersionHeight += nameSize.Height;
				width += nameSize.Width + HORIZONTAL_SPACING;
			}

			if (!string.IsNullOrEmpty (Version.StringValue)) {
				Version.SizeToFit ();
				versionSize = Version.Frame.Size;
				nameAndVersionHeight += versionSize.Height;
				width += versionSize.Width + HORIZONTAL_SPACING;
			}
			
			if (height < nameAndVersionHeight)
				height = nameAndVersionHeight;
			
			var size = new SizeF (width, height);
			SetFrameSize (size);
			
			Icon.SetFrameOrigin (new PointF (0, 0));
			
			// Labels with empty text keep SizeF.Empty and are not moved. The name sits flush with
			// the top and the version at the bottom, both just right of the icon: in the example
			// both X values are 64 + 5 = 69 and the name's Y is 64 - 17 = 47.
			if (nameSize != SizeF.Empty) {
				Name.Alignment = NSTextAlignment.Left;
				Name.SetFrameOrigin (new PointF (imageSize.Width + HORIZONTAL_SPACING, size.Height - nameSize.Height));
			}
			
			if (versionSize != SizeF.Empty) {
				Version.Alignment = NSTextAlignment.Left;
				Version.SetFrameOrigin (new PointF (imageSize.Width + HORIZONTAL_SPACING, 0));
			}
			
			PlaceOverlay (Icon.Frame);
		}

		/// <summary>
		/// Height is the sum of icon, name and version heights, and width is the widest of the
		/// three. Example: a 48x48 icon, name 90x17 and version 40x14 give a 90x79 tile.
		/// </summary>
		void ReflowVertically ()
		{
			float height = 0;
			float width = 0;
			
			var nameSize = SizeF.Empty;
			var versionSize = SizeF.Empty;
			var imageSize = SizeF.Empty;

			var image = Icon.Image;

			if (image != null) {
				imageSize = image.Size;
				height = imageSize.Height;
				width = imageSize.Width;
			}
			
			if (!string.IsNullOrEmpty (Name.StringValue)) {
				Name.SizeToFit ();
				nameSize = Name.Frame.Size;
				height += nameSize.Height;
				
				if (width < nameSize.Width)
					width = nameSize.Width;
			}
			
			if (!string.IsNullOrEmpty (Version.StringValue)) {
				Version.SizeToFit ();
				versionSize = Version.Frame.Size;
				height += versionSize.Height;
				if (width < versionSize.Width)
					width = versionSize.Width;
			}
			
			var size = new SizeF (width, height);
			SetFrameSize (size);

			if (imageSize != SizeF.Empty) {
				if (imageSize.Width < width) {
					// A narrower icon is centred and pinned to the top. In the example its origin
					// is ((90 - 48) / 2, 79 - 48) = (21, 31).
					Icon.SetFrameOrigin (new PointF ((width - imageSize.Width) / 2, size.Height - imageSize.Height));
				} else {
					Icon.SetFrameOrigin (new PointF (0, size.Height - imageSize.Height));
				}
			}
			
			// Both labels are stretched to the full tile width and centred. The version sits at Y
			// 0 and the name directly above it at the version's height (14 in the example), or at
			// 0 when there is no version.
			float firstYPosition = 0;
			
			if (versionSize != SizeF.Empty) {
				versionSize.Width = width;
				Version.SetFrameSize (versionSize); 
				Version.Alignment = NSTextAlignment.Center;
				Version.SetFrameOrigin (new PointF (0, 0));
				firstYPosition = versionSize.Height;
			}
			
			if (nameSize != SizeF.Empty) {
				nameSize.Width = width;
				Name.SetFrameSize (nameSize); 
				Name.Alignment = NSTextAlignment.Center;
				Name.SetFrameOrigin (new PointF (0, firstYPosition));
			}
			
			PlaceOverlay (Icon.Frame);
		}
		#endregion
	}
}
