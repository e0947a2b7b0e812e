/*
 * Adds a typed lookup to Java properties. A found value is trimmed, strings are returned
 * unchanged, and other types go through Convert.ChangeType.
 */
using System;

using Kajabity.Tools.Java;

namespace Xamarin.Installer.AndroidSDK
{
	static class Extensions
	{
		public static bool GetProperty<T> (this JavaProperties props, string name, out T result)
		{
			// The result stays default(T) whenever false is returned. That happens for null props,
			// a missing or blank value, or a failed conversion such as "abc" to int.
			result = default (T);
			if (props == null)
				return false;

			string value = props.GetProperty (name);
			if (value != null)
				value = value.Trim ();

			if (String.IsNullOrEmpty (value))
				return false;

			if (typeof(T) == typeof(string)) {
				result = (T) (object) value;
				return true;
			}

			try {
				result = (T) Convert.ChangeType (value, typeof(T));
			} catch {
				return false;
			}

			return true;
		}
	}
}
