/*
 * Version helpers: copies of a version with its unset parts (which System.Version keeps as -1)
 * filled in, so versions compare and print alike whether or not they were written in full.
 */
using System;

namespace Xamarin.Installer.Common
{
	public static partial class Extensions
	{
		/// <summary>
		/// A copy with every unset part as 0: 1.2 gives 1.2.0.0.
		/// </summary>
		public static Version CloneFillWithZeros (this Version v)
		{
			return v.CloneValidVersion ();
		}

		/// <summary>
		/// A copy in which each part given as 0 or more replaces the version's own, and every part
		/// still unset becomes 0: 1.6.3 with revision 12 gives 1.6.3.12.
		/// </summary>
		public static Version CloneValidVersion (this Version v, int major = -1, int minor = -1, int build = -1, int revision = -1)
		{
			if (v == null)
				throw new ArgumentNullException (nameof (v));

			return new Version (
				Pick (major, v.Major),
				Pick (minor, v.Minor),
				Pick (build, v.Build),
				Pick (revision, v.Revision));
		}

		static int Pick (int given, int own)
		{
			if (given >= 0)
				return given;
			return own >= 0 ? own : 0;
		}
	}
}
