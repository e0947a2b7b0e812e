/*
 * Android version and package revision helpers, as extensions on their values. The work is done by
 * Xamarin.AndroidTools.Extensions, which some files call directly.
 */
using System;

using Kajabity.Tools.Java;

namespace Xamarin.Installer.AndroidSDK
{
	static class AndroidExtensions
	{
		public static Version TryParseAsAndroidVersion (this string version, bool zeroOnFailure)
		{
			return Xamarin.AndroidTools.Extensions.TryParseAsAndroidVersion (version, zeroOnFailure);
		}

		public static bool GetPkgRevision (this JavaProperties props, out string revision, out Version version, string componentName)
		{
			return Xamarin.AndroidTools.Extensions.GetPkgRevision (props, out revision, out version, componentName);
		}
	}
}
