/*
 * Stand-in for Kajabity.Tools.Java (outside code no registry serves): JavaProperties, a table of
 * Java .properties entries that loads from and stores to a stream in the .properties text format
 * (key=value or key:value lines, # and ! comments, backslash escapes and line continuations).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Kajabity.Tools.Java
{
	public class JavaProperties : Dictionary<string, string>
	{
		public string GetProperty (string key)
		{
			return GetProperty (key, null);
		}

		public string GetProperty (string key, string defaultValue)
		{
			string value;
			return key != null && TryGetValue (key, out value) ? value : defaultValue;
		}

		public void SetProperty (string key, string value)
		{
			this [key] = value;
		}

		/// <summary>
		/// Reads the stream as UTF-8, unlike Kajabity, whose Load without an encoding reads
		/// ISO-8859-1 as Java's format does, so non-ASCII bytes written in Latin-1 decode
		/// differently here.
		/// </summary>
		public void Load (Stream stream)
		{
			var reader = new StreamReader (stream, Encoding.UTF8);
			string line;
			var logical = new StringBuilder ();
			while ((line = reader.ReadLine ()) != null) {
				string trimmed = line.TrimStart ();
				if (logical.Length == 0 && (trimmed.Length == 0 || trimmed [0] == '#' || trimmed [0] == '!'))
					continue;
				if (EndsWithContinuation (trimmed)) {
					logical.Append (trimmed, 0, trimmed.Length - 1);
					continue;
				}
				logical.Append (trimmed);
				AddLine (logical.ToString ());
				logical.Clear ();
			}
			if (logical.Length > 0)
				AddLine (logical.ToString ());
		}

		public void Store (Stream stream, string comments = null)
		{
			var writer = new StreamWriter (stream, new UTF8Encoding (false));
			if (!String.IsNullOrEmpty (comments))
				writer.WriteLine ("#" + comments);
			foreach (KeyValuePair<string, string> kvp in this)
				writer.WriteLine (Escape (kvp.Key, true) + "=" + Escape (kvp.Value ?? String.Empty, false));
			writer.Flush ();
		}

		static bool EndsWithContinuation (string line)
		{
			int backslashes = 0;
			for (int i = line.Length - 1; i >= 0 && line [i] == '\\'; i--)
				backslashes++;
			return backslashes % 2 == 1;
		}

		void AddLine (string line)
		{
			int i = 0;
			var key = new StringBuilder ();
			while (i < line.Length && line [i] != '=' && line [i] != ':' && !Char.IsWhiteSpace (line [i])) {
				if (line [i] == '\\' && i + 1 < line.Length)
					i = Unescape (line, i, key);
				else
					key.Append (line [i++]);
			}
			while (i < line.Length && Char.IsWhiteSpace (line [i]))
				i++;
			if (i < line.Length && (line [i] == '=' || line [i] == ':'))
				i++;
			while (i < line.Length && Char.IsWhiteSpace (line [i]))
				i++;
			var value = new StringBuilder ();
			while (i < line.Length) {
				if (line [i] == '\\' && i + 1 < line.Length)
					i = Unescape (line, i, value);
				else
					value.Append (line [i++]);
			}
			this [key.ToString ()] = value.ToString ();
		}

		static int Unescape (string line, int i, StringBuilder sb)
		{
			char c = line [i + 1];
			switch (c) {
			case 't': sb.Append ('\t'); break;
			case 'n': sb.Append ('\n'); break;
			case 'r': sb.Append ('\r'); break;
			case 'f': sb.Append ('\f'); break;
			case 'u':
				if (i + 6 <= line.Length) {
					sb.Append ((char) Convert.ToInt32 (line.Substring (i + 2, 4), 16));
					return i + 6;
				}
				sb.Append (c);
				break;
			default: sb.Append (c); break;
			}
			return i + 2;
		}

		static string Escape (string s, bool isKey)
		{
			var sb = new StringBuilder ();
			for (int i = 0; i < s.Length; i++) {
				char c = s [i];
				switch (c) {
				case '\\': sb.Append ("\\\\"); break;
				case '\t': sb.Append ("\\t"); break;
				case '\n': sb.Append ("\\n"); break;
				case '\r': sb.Append ("\\r"); break;
				case '\f': sb.Append ("\\f"); break;
				case '=': case ':': case '#': case '!':
					sb.Append ('\\').Append (c);
					break;
				case ' ':
					if (isKey || i == 0)
						sb.Append ('\\');
					sb.Append (c);
					break;
				default:
					if (c > 0x7e)
						sb.Append ("\\u").Append (((int) c).ToString ("x4"));
					else
						sb.Append (c);
					break;
				}
			}
			return sb.ToString ();
		}
	}
}
