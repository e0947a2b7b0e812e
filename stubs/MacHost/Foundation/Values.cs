// Stand-in for the macOS host framework (headless, renders nothing).
// Strings, attributed strings, numbers, ranges, dictionaries and URLs as plain managed values.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AppKit;
using CoreGraphics;

namespace Foundation
{
	public struct NSRange
	{
		public NSRange (nint start, nint len)
		{
			Location = start;
			Length = len;
		}

		public nint Location;
		public nint Length;

		public override string ToString () => "[" + Location + ", " + Length + "]";
	}

	public class NSString : NSObject
	{
		/// <summary>
		/// A null string gives an empty NSString in this stub, whereas the host framework's
		/// constructor throws ArgumentNullException.
		/// </summary>
		public NSString (string str) { Value = str ?? ""; }

		internal string Value { get; }

		public nint Length => Value.Length;

		public static implicit operator NSString (string str) => str == null ? null : new NSString (str);
		public static explicit operator string (NSString str) => str?.Value;

		/// <summary>The size the string would take in the attributes' font (an estimate).</summary>
		public CGSize StringSize (NSDictionary attributes)
		{
			var font = attributes == null ? null : attributes [NSStringAttributeKey.Font] as NSFont;
			return TextMetrics.Measure (Value, font == null ? NSFont.SystemFontSize : font.PointSize);
		}

		public override string ToString () => Value;
		public override bool Equals (object obj) => obj is NSString other && other.Value == Value;
		public override int GetHashCode () => Value.GetHashCode ();
	}

	public class NSMutableString : NSString
	{
		readonly StringBuilder text = new StringBuilder ();

		internal NSMutableString () : base ("") { }

		internal string Text => text.ToString ();

		public new nint Length => text.Length;

		public void SetString (NSString aString)
		{
			text.Clear ();
			text.Append (aString?.ToString () ?? "");
		}

		internal void Append (string s) => text.Append (s);

		public override string ToString () => Text;
	}

	public class NSNumber : NSObject
	{
		NSNumber (double value) { DoubleValue = value; }

		public double DoubleValue { get; }

		public static NSNumber FromFloat (float value) => new NSNumber (value);

		public override string ToString () => DoubleValue.ToString (System.Globalization.CultureInfo.InvariantCulture);
	}

	public class NSData : NSObject
	{
	}

	/// <summary>Text with attributes; only the text and its links are kept.</summary>
	public class NSAttributedString : NSObject
	{
		internal readonly NSMutableString content = new NSMutableString ();

		public NSAttributedString () { }
		public NSAttributedString (string str) { content.Append (str ?? ""); }
		public NSAttributedString (string str, NSDictionary attributes) : this (str) { }
		public NSAttributedString (NSAttributedString other) { content.Append (other?.Value ?? ""); }

		public string Value => content.Text;

		public nint Length => content.Length;

		/// <summary>The link attributes set on the text: the text they cover and their value.</summary>
		internal List<KeyValuePair<string, NSObject>> Links { get; } = new List<KeyValuePair<string, NSObject>> ();

		public override string ToString () => Value;
	}

	public class NSMutableAttributedString : NSAttributedString
	{
		public NSMutableAttributedString () { }
		public NSMutableAttributedString (string str) : base (str) { }
		public NSMutableAttributedString (string str, NSDictionary attributes) : base (str, attributes) { }
		public NSMutableAttributedString (NSAttributedString other) : base (other) { }

		public NSMutableString MutableString => content;

		public void Append (NSAttributedString attrString) => content.Append (attrString?.Value ?? "");

		public void SetString (NSAttributedString attrString) => content.SetString (new NSString (attrString?.Value ?? ""));

		public void Replace (NSRange range, string newValue)
		{
			var text = content.Text;
			// A range running past the end is clipped to the text in this stub; the host framework
			// raises a range exception instead.
			int start = (int) Math.Min ((long) range.Location, text.Length);
			int length = (int) Math.Min ((long) range.Length, text.Length - start);
			content.SetString (new NSString (text.Remove (start, length).Insert (start, newValue ?? "")));
		}

		public void AddAttribute (NSString attributeName, NSObject value, NSRange range)
		{
			// Only link attributes are recorded, and one whose range lies outside the text is
			// dropped without error, where the host framework raises a range exception.
			if (NSStringAttributeKey.Link.Equals (attributeName) && range.Location >= 0 && range.Location + range.Length <= Length)
				Links.Add (new KeyValuePair<string, NSObject> (Value.Substring ((int) range.Location, (int) range.Length), value));
		}

		public void AddAttributes (NSDictionary attributes, NSRange range) { }

		public void SetAlignment (NSTextAlignment alignment, NSRange range) { }

	}

	public class NSDictionary : NSObject
	{
		internal readonly Dictionary<NSObject, NSObject> entries = new Dictionary<NSObject, NSObject> ();

		public NSDictionary () { }

		public NSDictionary (NSObject key, NSObject value)
		{
			entries [key] = value;
		}

		public NSDictionary (NSDictionary other)
		{
			if (other != null)
				foreach (var kv in other.entries)
					entries [kv.Key] = kv.Value;
		}

		public static NSDictionary FromObjectAndKey (NSObject obj, NSObject key) => new NSDictionary (key, obj);

		public static NSDictionary FromDictionary (NSDictionary source) => new NSDictionary (source);

		public NSObject this [NSObject key] {
			get {
				NSObject value;
				return key != null && entries.TryGetValue (key, out value) ? value : null;
			}
		}

		public nint Count => entries.Count;

		public NSObject[] Values => entries.Values.ToArray ();
	}

	public class NSMutableDictionary : NSDictionary
	{
		public NSMutableDictionary () { }
		public NSMutableDictionary (NSDictionary other) : base (other) { }

		public new NSObject this [NSObject key] {
			get { return base [key]; }
			set { entries [key] = value; }
		}

		public void Add (NSObject key, NSObject value) => entries [key] = value;

		public void SetValueForKey (NSObject value, NSString key) => entries [key] = value;
	}

	public class NSUrl : NSObject
	{
		readonly Uri uri;
		readonly string text;

		public NSUrl (string urlString)
		{
			text = urlString ?? "";
			Uri.TryCreate (text, UriKind.Absolute, out uri);
		}

		/// <summary>A file URL for a path.</summary>
		public NSUrl (string path, bool isDir) : this (new Uri (System.IO.Path.GetFullPath (path) + (isDir && !path.EndsWith ("/") ? "/" : "")).AbsoluteUri)
		{
		}

		public static NSUrl FromFilename (string path) => new NSUrl (new Uri (System.IO.Path.GetFullPath (path)).AbsoluteUri);

		public static NSUrl FromString (string s) => string.IsNullOrEmpty (s) ? null : new NSUrl (s);

		public NSUrl AbsoluteUrl => this;

		public string Scheme => uri != null ? uri.Scheme : text.Contains (':') ? text.Substring (0, text.IndexOf (':')) : "";

		public string Host => uri?.Host;

		public string Path => uri != null ? Uri.UnescapeDataString (uri.AbsolutePath) : text;

		/// <summary>The query without its "?" (null when there is none).</summary>
		public string Query => uri == null || string.IsNullOrEmpty (uri.Query) ? null : uri.Query.Substring (1);

		/// <summary>Everything after the scheme and its colon.</summary>
		public string ResourceSpecifier {
			get {
				int colon = text.IndexOf (':');
				return colon < 0 ? text : text.Substring (colon + 1);
			}
		}

		public override string ToString () => text;
		public override bool Equals (object obj) => obj is NSUrl other && other.text == text;
		public override int GetHashCode () => text.GetHashCode ();
	}

	public class NSUrlRequest : NSObject
	{
		public NSUrlRequest (NSUrl url) { Url = url; }

		public NSUrl Url { get; }
	}
}
