/*
 * Where the running installer was built from: the source revision (git hash) and the release
 * tag. Both are read once from the informational version of the program's entry assembly (or of
 * this library when there is none), written as "hash;tag;date". A part that is missing is null.
 */
using System;
using System.Reflection;

namespace Xamarin.Installer
{
	public static class BuildInfo
	{
		static readonly Lazy<string[]> parts = new Lazy<string[]> (ReadParts);

		public static string GitHash {
			get { return Part (0); }
		}

		public static string Tag {
			get { return Part (1); }
		}

		static string Part (int index)
		{
			string[] p = parts.Value;
			if (p == null || index >= p.Length)
				return null;

			string value = p [index].Trim ();
			return value.Length == 0 ? null : value;
		}

		static string[] ReadParts ()
		{
			Assembly asm = Assembly.GetEntryAssembly () ?? typeof (BuildInfo).Assembly;
			var attr = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute> ();
			if (attr == null || String.IsNullOrEmpty (attr.InformationalVersion))
				return null;

			string[] p = attr.InformationalVersion.Split (';');
			// A plain version string such as "1.0.0" is not in the "hash;tag;date" form.
			return p.Length < 2 ? null : p;
		}
	}
}
