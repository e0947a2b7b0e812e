/*
 * Stand-in for Xamarin.MacDev's property list objects (PObject, PDictionary, PArray, PString and
 * the scalar kinds): a property list is loaded from a file or parsed from text (XML, binary or
 * ASCII, through plist-cil), read as a tree of these objects, and can be written back as XML.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Claunia.PropertyList;

namespace Xamarin.MacDev
{
	public abstract class PObject
	{
		/// <summary>
		/// Parses property list text; the format is recognised from the text itself.
		/// </summary>
		public static PObject FromString (string text)
		{
			if (text == null)
				throw new ArgumentNullException (nameof (text));

			return FromNative (PropertyListParser.Parse (Encoding.UTF8.GetBytes (text)));
		}

		public static PObject FromFile (string path)
		{
			if (String.IsNullOrEmpty (path))
				throw new ArgumentNullException (nameof (path));

			return FromNative (PropertyListParser.Parse (new FileInfo (path)));
		}

		/// <summary>
		/// Writes this object as an XML property list, replacing the file.
		/// </summary>
		public void Save (string path)
		{
			PropertyListParser.SaveAsXml (ToNative (), new FileInfo (path));
		}

		internal abstract NSObject ToNative ();

		internal static PObject FromNative (NSObject o)
		{
			switch (o) {
			case null:
				return null;
			case NSDictionary d:
				var dict = new PDictionary ();
				foreach (KeyValuePair<string, NSObject> kvp in d)
					dict.Add (kvp.Key, FromNative (kvp.Value));
				return dict;
			case NSArray a:
				var array = new PArray ();
				foreach (NSObject item in a)
					array.Add (FromNative (item));
				return array;
			case NSString s:
				return new PString (s.Content);
			case NSNumber n:
				if (n.isBoolean ())
					return new PBoolean (n.ToBool ());
				if (n.isInteger ())
					return new PNumber (n.ToLong ());
				return new PReal (n.ToDouble ());
			case NSDate date:
				return new PDate (date.Date);
			case NSData data:
				return new PData (data.Bytes);
			default:
				// Keyed-archive UIDs and sets have no object of their own here; their text keeps
				// their content readable.
				return new PString (o.ToString ());
			}
		}
	}

	public sealed class PDictionary : PObject, IEnumerable<KeyValuePair<string, PObject>>
	{
		readonly Dictionary<string, PObject> items = new Dictionary<string, PObject> (StringComparer.Ordinal);
		readonly List<string> order = new List<string> ();

		/// <summary>
		/// Loads a property list file whose root is a dictionary; any other root gives null.
		/// </summary>
		public static new PDictionary FromFile (string path)
		{
			return PObject.FromFile (path) as PDictionary;
		}

		public int Count {
			get { return items.Count; }
		}

		public PObject this [string key] {
			get {
				PObject value;
				return items.TryGetValue (key, out value) ? value : null;
			}
			set {
				if (!items.ContainsKey (key))
					order.Add (key);
				items [key] = value;
			}
		}

		public void Add (string key, PObject value)
		{
			if (key == null)
				throw new ArgumentNullException (nameof (key));
			items.Add (key, value);
			order.Add (key);
		}

		public bool ContainsKey (string key)
		{
			return items.ContainsKey (key);
		}

		/// <summary>
		/// True only when the key is present and its value is of the asked type.
		/// </summary>
		public bool TryGetValue<T> (string key, out T value) where T : PObject
		{
			value = null;
			PObject obj;
			if (key == null || !items.TryGetValue (key, out obj))
				return false;

			value = obj as T;
			return value != null;
		}

		public IEnumerator<KeyValuePair<string, PObject>> GetEnumerator ()
		{
			foreach (string key in order)
				yield return new KeyValuePair<string, PObject> (key, items [key]);
		}

		IEnumerator IEnumerable.GetEnumerator ()
		{
			return GetEnumerator ();
		}

		internal override NSObject ToNative ()
		{
			var ret = new NSDictionary ();
			foreach (var kvp in this)
				ret.Add (kvp.Key, kvp.Value == null ? new NSString (String.Empty) : kvp.Value.ToNative ());
			return ret;
		}
	}

	public sealed class PArray : PObject, IEnumerable<PObject>
	{
		readonly List<PObject> items = new List<PObject> ();

		public int Count {
			get { return items.Count; }
		}

		public PObject this [int index] {
			get { return items [index]; }
		}

		public void Add (PObject value)
		{
			items.Add (value);
		}

		public IEnumerator<PObject> GetEnumerator ()
		{
			return items.GetEnumerator ();
		}

		IEnumerator IEnumerable.GetEnumerator ()
		{
			return GetEnumerator ();
		}

		internal override NSObject ToNative ()
		{
			var ret = new NSArray (items.Count);
			foreach (PObject item in items)
				ret.Add (item == null ? new NSString (String.Empty) : item.ToNative ());
			return ret;
		}
	}

	public abstract class PValueObject<T> : PObject
	{
		protected PValueObject (T value)
		{
			Value = value;
		}

		public T Value { get; set; }

		public override string ToString ()
		{
			return Value == null ? String.Empty : Value.ToString ();
		}
	}

	public sealed class PString : PValueObject<string>
	{
		public PString (string value) : base (value)
		{
		}

		internal override NSObject ToNative ()
		{
			return new NSString (Value ?? String.Empty);
		}
	}

	public sealed class PBoolean : PValueObject<bool>
	{
		public PBoolean (bool value) : base (value)
		{
		}

		internal override NSObject ToNative ()
		{
			return new NSNumber (Value);
		}
	}

	public sealed class PNumber : PValueObject<long>
	{
		public PNumber (long value) : base (value)
		{
		}

		internal override NSObject ToNative ()
		{
			return new NSNumber (Value);
		}
	}

	public sealed class PReal : PValueObject<double>
	{
		public PReal (double value) : base (value)
		{
		}

		internal override NSObject ToNative ()
		{
			return new NSNumber (Value);
		}
	}

	public sealed class PDate : PValueObject<DateTime>
	{
		public PDate (DateTime value) : base (value)
		{
		}

		internal override NSObject ToNative ()
		{
			return new NSDate (Value);
		}
	}

	public sealed class PData : PValueObject<byte[]>
	{
		public PData (byte[] value) : base (value)
		{
		}

		internal override NSObject ToNative ()
		{
			return new NSData (Value ?? new byte[0]);
		}
	}
}
