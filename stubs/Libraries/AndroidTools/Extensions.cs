/*
 * Stand-in for Xamarin.AndroidTools (outside code no registry serves): Extensions that read an
 * Android package revision from source.properties and parse Android version strings such as
 * "25", "25.0.2", "r24.4.1" or "26.0.0 rc1" into a three-part Version.
 */
using System;
using System.Text.RegularExpressions;

using Kajabity.Tools.Java;

namespace Xamarin.AndroidTools
{
	public static class Extensions
	{
		static readonly Regex versionRegex = new Regex (@"^\s*r?(?<ver>\d+(\.\d+){0,3})", RegexOptions.Compiled);

		/// <summary>
		/// Parses the leading numeric part of an Android version. Missing minor and micro parts
		/// become 0, so "25" equals "25.0.0". Unparsable text gives 0.0.0 when zeroOnFailure is
		/// set, and null otherwise.
		/// </summary>
		public static Version TryParseAsAndroidVersion (this string version, bool zeroOnFailure)
		{
			Match m = version == null ? Match.Empty : versionRegex.Match (version);
			if (!m.Success)
				return zeroOnFailure ? new Version (0, 0, 0) : null;

			string[] parts = m.Groups ["ver"].Value.Split ('.');
			var numbers = new int [Math.Max (3, parts.Length)];
			for (int i = 0; i < parts.Length; i++) {
				if (!Int32.TryParse (parts [i], out numbers [i]))
					return zeroOnFailure ? new Version (0, 0, 0) : null;
			}
			return numbers.Length > 3 ? new Version (numbers [0], numbers [1], numbers [2], numbers [3]) : new Version (numbers [0], numbers [1], numbers [2]);
		}

		/// <summary>
		/// Reads Pkg.Revision. Returns false when the properties are missing, the value is blank
		/// or it is not a version.
		/// </summary>
		public static bool GetPkgRevision (this JavaProperties props, out string revision, out Version version, string componentName)
		{
			revision = props?.GetProperty ("Pkg.Revision")?.Trim ();
			version = String.IsNullOrEmpty (revision) ? null : revision.TryParseAsAndroidVersion (false);
			return version != null;
		}
	}
}
