// Stand-in for the macOS host framework (headless, renders nothing).
// The native floating point type of the host API (64-bit, so a double).
using System.Globalization;

namespace System
{
	public readonly struct nfloat : IComparable<nfloat>, IEquatable<nfloat>
	{
		readonly double v;

		public nfloat (double value) { v = value; }

		public static readonly nfloat MaxValue = new nfloat (double.MaxValue);
		public static readonly nfloat MinValue = new nfloat (double.MinValue);

		/// <summary>
		/// Implicit in this stub, so a double becomes an nfloat without a cast; the host
		/// framework's nfloat takes a double only through an explicit cast.
		/// </summary>
		public static implicit operator nfloat (double value) => new nfloat (value);
		public static implicit operator nfloat (float value) => new nfloat (value);
		public static implicit operator nfloat (int value) => new nfloat (value);
		public static implicit operator nfloat (long value) => new nfloat (value);
		public static implicit operator double (nfloat value) => value.v;
		// Implicit (unlike double to float) so that the older float-based geometry code
		// (RectangleF, SizeF, PointF) can take these values.
		public static implicit operator float (nfloat value) => (float) value.v;
		public static explicit operator int (nfloat value) => (int) value.v;
		public static explicit operator long (nfloat value) => (long) value.v;

		public static nfloat operator + (nfloat a, nfloat b) => new nfloat (a.v + b.v);
		public static nfloat operator - (nfloat a, nfloat b) => new nfloat (a.v - b.v);
		public static nfloat operator * (nfloat a, nfloat b) => new nfloat (a.v * b.v);
		public static nfloat operator / (nfloat a, nfloat b) => new nfloat (a.v / b.v);
		public static nfloat operator - (nfloat a) => new nfloat (-a.v);
		public static bool operator == (nfloat a, nfloat b) => a.v == b.v;
		public static bool operator != (nfloat a, nfloat b) => a.v != b.v;
		public static bool operator < (nfloat a, nfloat b) => a.v < b.v;
		public static bool operator > (nfloat a, nfloat b) => a.v > b.v;
		public static bool operator <= (nfloat a, nfloat b) => a.v <= b.v;
		public static bool operator >= (nfloat a, nfloat b) => a.v >= b.v;

		public int CompareTo (nfloat other) => v.CompareTo (other.v);
		public bool Equals (nfloat other) => v == other.v;
		public override bool Equals (object obj) => obj is nfloat other && Equals (other);
		public override int GetHashCode () => v.GetHashCode ();
		/// <summary>
		/// Formats with the invariant culture in this stub; the host framework's nfloat formats
		/// with the current culture.
		/// </summary>
		public override string ToString () => v.ToString (CultureInfo.InvariantCulture);
	}
}
