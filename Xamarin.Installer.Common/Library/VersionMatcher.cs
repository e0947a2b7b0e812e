/*
 * A set of version comparisons read from a manifest (less than, less or equal, equal, greater or
 * equal, greater, not equal), each added by its own method. A version matches the set when it
 * satisfies any one of them; a set with no comparisons matches nothing.
 */
using System;
using System.Collections.Generic;

namespace Xamarin.Installer.Common
{
	public class VersionMatcher
	{
		readonly List<Func<Version, bool>> operations = new List<Func<Version, bool>> ();

		public bool HasOperations {
			get { return operations.Count > 0; }
		}

		public void LessThan (Version v)
		{
			Add (v, x => x < 0);
		}

		public void LessOrEqual (Version v)
		{
			Add (v, x => x <= 0);
		}

		public void Equal (Version v)
		{
			Add (v, x => x == 0);
		}

		public void GreaterOrEqual (Version v)
		{
			Add (v, x => x >= 0);
		}

		public void Greater (Version v)
		{
			Add (v, x => x > 0);
		}

		public void Not (Version v)
		{
			Add (v, x => x != 0);
		}

		/// <summary>
		/// Missing version parts count as zero on both sides, so 1.2 equals 1.2.0.0.
		/// </summary>
		public bool Matches (Version version)
		{
			if (version == null)
				return false;

			foreach (var op in operations) {
				if (op (version))
					return true;
			}
			return false;
		}

		void Add (Version v, Func<int, bool> test)
		{
			if (v == null)
				throw new ArgumentNullException (nameof (v));

			Version reference = Normalize (v);
			operations.Add (candidate => test (Normalize (candidate).CompareTo (reference)));
		}

		static Version Normalize (Version v)
		{
			return new Version (v.Major, v.Minor, Math.Max (v.Build, 0), Math.Max (v.Revision, 0));
		}
	}
}
