/*
 * Thin wrappers that pass singular and plural translation lookups to Mono.Unix's Catalog.
 */
using System.Threading;

using Mono.Unix;

namespace Xamarin.Web.Installer
{
	public static class GettextHelper
	{
		static Thread mainThread = Thread.CurrentThread;

		public static string GetString (string s)
		{
			return Catalog.GetString (s);
		}

		public static string GetPluralString (string s, string p, int n)
		{
			return Catalog.GetPluralString (s, p, n);
		}
	}
}
