// Stand-in for the macOS host framework (headless, renders nothing).
// Points, sizes and rectangles, and a drawing context that draws nothing.
using System;
using System.Drawing;

namespace CoreGraphics
{
	public struct CGPoint
	{
		public CGPoint (nfloat x, nfloat y) { X = x; Y = y; }

		public nfloat X { get; set; }
		public nfloat Y { get; set; }

		public static readonly CGPoint Empty = new CGPoint ();

		public static implicit operator CGPoint (PointF p) => new CGPoint (p.X, p.Y);
		public static implicit operator PointF (CGPoint p) => new PointF ((float) p.X, (float) p.Y);

		public override string ToString () => "{" + X + ", " + Y + "}";
	}

	public struct CGSize
	{
		public CGSize (nfloat width, nfloat height) { Width = width; Height = height; }

		public nfloat Width { get; set; }
		public nfloat Height { get; set; }

		public static readonly CGSize Empty = new CGSize ();

		public static bool operator == (CGSize a, CGSize b) => a.Width == b.Width && a.Height == b.Height;
		public static bool operator != (CGSize a, CGSize b) => !(a == b);
		public override bool Equals (object obj) => obj is CGSize other && this == other;
		public override int GetHashCode () => Width.GetHashCode () ^ Height.GetHashCode ();

		public static implicit operator CGSize (SizeF s) => new CGSize (s.Width, s.Height);
		public static implicit operator SizeF (CGSize s) => new SizeF ((float) s.Width, (float) s.Height);

		public override string ToString () => "{" + Width + ", " + Height + "}";
	}

	public struct CGRect
	{
		public CGRect (nfloat x, nfloat y, nfloat width, nfloat height)
		{
			X = x; Y = y; Width = width; Height = height;
		}

		public CGRect (CGPoint location, CGSize size) : this (location.X, location.Y, size.Width, size.Height)
		{
		}

		public nfloat X { get; set; }
		public nfloat Y { get; set; }
		public nfloat Width { get; set; }
		public nfloat Height { get; set; }

		public CGPoint Location {
			get { return new CGPoint (X, Y); }
			set { X = value.X; Y = value.Y; }
		}

		public CGSize Size {
			get { return new CGSize (Width, Height); }
			set { Width = value.Width; Height = value.Height; }
		}

		public nfloat Right => X + Width;

		public nfloat GetMaxX () => X + Width;
		public nfloat GetMaxY () => Y + Height;

		public static readonly CGRect Empty = new CGRect ();

		public static bool operator == (CGRect a, CGRect b) => a.X == b.X && a.Y == b.Y && a.Width == b.Width && a.Height == b.Height;
		public static bool operator != (CGRect a, CGRect b) => !(a == b);
		public override bool Equals (object obj) => obj is CGRect other && this == other;
		public override int GetHashCode () => X.GetHashCode () ^ Y.GetHashCode () ^ Width.GetHashCode () ^ Height.GetHashCode ();

		public static implicit operator CGRect (RectangleF r) => new CGRect (r.X, r.Y, r.Width, r.Height);
		public static implicit operator RectangleF (CGRect r) => new RectangleF ((float) r.X, (float) r.Y, (float) r.Width, (float) r.Height);

		public override string ToString () => "{" + X + ", " + Y + ", " + Width + ", " + Height + "}";
	}

	/// <summary>A drawing context; drawing into it does nothing.</summary>
	public class CGContext
	{
		/// <summary>
		/// FillRect draws nothing in this stub, unlike CoreGraphics, which paints the rectangle
		/// with the context's current fill colour.
		/// </summary>
		public void FillRect (CGRect rect)
		{
		}
	}
}
