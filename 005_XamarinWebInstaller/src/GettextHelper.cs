/*
 * Thin wrappers that pass singular and plural translation lookups to Mono.Unix's Catalog.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

using Mono.Unix;

namespace Xamarin.Web.Installer
{
	public static class GettextHelper
	{
		static Thread mainThread = Thread.CurrentThread;

		static GettextHelper ()
		{
			// Where gettext lies in the C library itself (glibc), there is no libintl to load.
			NativeLibrary.SetDllImportResolver (typeof (Catalog).Assembly, (name, assembly, searchPath) => {
				IntPtr handle;
				if (name == "intl" && !NativeLibrary.TryLoad (name, assembly, searchPath, out handle) && NativeLibrary.TryLoad ("libc.so.6", out handle))
					return handle;
				return IntPtr.Zero;
			});
		}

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
