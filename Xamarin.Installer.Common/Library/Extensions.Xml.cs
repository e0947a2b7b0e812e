/*
 * More XML helpers: a child element's text converted to a type, and the text of the element an
 * XPath expression selects.
 */
using System;
using System.ComponentModel;
using System.Xml;

namespace Xamarin.Installer.Common
{
	public static partial class Extensions
	{
		/// <summary>
		/// Reads the first child element with this name and converts its trimmed text to T. False
		/// when there is no such child or its text doesn't convert; a string is returned as it is.
		/// </summary>
		public static bool GetChildValue<T> (this XmlElement element, string name, out T value)
		{
			value = default (T);
			string text;
			if (!element.GetChildValue (name, out text))
				return false;

			if (typeof (T) == typeof (string)) {
				value = (T) (object) text;
				return true;
			}

			try {
				value = (T) TypeDescriptor.GetConverter (typeof (T)).ConvertFromInvariantString ((text ?? String.Empty).Trim ());
				return true;
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// The trimmed text of the first element the XPath expression selects (relative to this
		/// element), or null when it selects none.
		/// </summary>
		public static string SelectSingleElementValue (this XmlElement element, string xpath)
		{
			if (element == null)
				return null;

			var selected = element.SelectSingleNode (xpath) as XmlElement;
			return selected == null ? null : selected.InnerText.Trim ();
		}
	}
}
