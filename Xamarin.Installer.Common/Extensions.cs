/*
 * String and XML helpers shared by the libraries.
 */
using System;
using System.ComponentModel;
using System.Xml;

namespace Xamarin.Installer.Common
{
	public static partial class Extensions
	{
		public static string SafeTrim (this string s)
		{
			return s?.Trim ();
		}

		/// <summary>
		/// Selects the child (an XPath relative to the element). A missing child is null, or an
		/// InvalidOperationException when it is required.
		/// </summary>
		public static XmlElement GetChildElement (this XmlElement element, XmlNamespaceManager nsmgr, string name, bool required)
		{
			var ret = element.SelectSingleNode (name, nsmgr) as XmlElement;
			if (ret == null && required)
				throw new InvalidOperationException (String.Format ("Required element '{0}' missing from '{1}'", name, element.Name));
			return ret;
		}

		/// <summary>
		/// The text of the first child element with this qualified name (prefix included, no
		/// namespace manager needed), or null.
		/// </summary>
		public static string GetChildValue (this XmlElement element, string name)
		{
			string value;
			return element.GetChildValue (name, out value) ? value : null;
		}

		public static bool GetChildValue (this XmlElement element, string name, out string value)
		{
			value = null;
			if (element == null)
				return false;
			foreach (XmlNode node in element.ChildNodes) {
				if (node is XmlElement child && child.Name == name) {
					value = child.InnerText;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Reads and converts an attribute. False when it is missing or doesn't convert to T.
		/// </summary>
		public static bool GetAttributeValue<T> (this XmlElement element, string name, out T value)
		{
			value = default (T);
			XmlAttribute attr = element?.GetAttributeNode (name);
			if (attr == null)
				return false;
			try {
				value = (T) TypeDescriptor.GetConverter (typeof (T)).ConvertFromInvariantString (attr.Value.Trim ());
				return true;
			} catch (Exception) {
				return false;
			}
		}
	}
}
