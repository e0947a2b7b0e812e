/*
 * Fills in the name, version, full version string, flavor and 64-bit flag of the running macOS.
 * The constructor first tries SystemVersion.plist. If that read fails for any reason, it falls
 * back to a default name, a zeroed version and the runtime's OSVersion values. The 64-bit check
 * runs in either case.
 */
using System;
using System.IO;
using System.Text;

using Xamarin.Installer.Common;

namespace Xamarin.Web.Installer
{
	public class MacOperatingSystemInfo : OperatingSystemInfo
	{
		const string DEFAULT_OS_NAME = "Mac OS/X";
		static readonly Version defaultVersion = new Version (0, 0, 0, 0);
		
		public MacOperatingSystemInfo ()
		{
			if (!ReadVersionFromSystem ()) {
				Name = DEFAULT_OS_NAME;
				Version = defaultVersion.CloneFillWithZeros ();
				FullVersionString = System.Environment.OSVersion.VersionString;
				Flavor = System.Environment.OSVersion.Platform.ToString ();
			}
			Is64Bit = Check64Bit ();
		}

		/// <summary>
		/// Starts from the generic check and lets the sysctl key override it only when the key
		/// returns an integer: 1 gives true, any other integer such as 0 gives false, and
		/// non-numeric output keeps the generic answer.
		/// </summary>
		bool Check64Bit ()
		{
			bool retval = Utilities.Generic64BitOSCheck ();
			string value;
			if (Utilities.RunSysctl ("hw.optional.x86_64", out value, true)) {
				int intval;
				if (Int32.TryParse (value, out intval)) {
					retval = intval == 1;
				}
			}
			return retval;
		}
		
		bool ReadVersionFromSystem ()
		{
			string plistFile = Path.DirectorySeparatorChar + Path.Combine ("System", "Library", "CoreServices", "SystemVersion.plist");
			if (!File.Exists (plistFile))
				return false;

			try {
				Xamarin.MacDev.PDictionary dict;
				if (!Utilities.LoadPlist (plistFile, out dict))
					return false;

				Xamarin.MacDev.PString buildVersion = null;
				dict.TryGetValue<Xamarin.MacDev.PString> ("ProductBuildVersion", out buildVersion);

				Xamarin.MacDev.PString name = null;
				dict.TryGetValue<Xamarin.MacDev.PString> ("ProductName", out name);
				
				Xamarin.MacDev.PString versionStr = null;
				dict.TryGetValue<Xamarin.MacDev.PString> ("ProductUserVisibleVersion", out versionStr);

				Xamarin.MacDev.PString systemVersionStr = null;
				dict.TryGetValue<Xamarin.MacDev.PString> ("ProductVersion", out systemVersionStr);
				
				if (name != null && !string.IsNullOrEmpty (name.Value))
					Name = name.Value;
				else
					Name = DEFAULT_OS_NAME;
				
				Version version;
				if (versionStr != null && Version.TryParse (versionStr.Value, out version))
					Version = version;
				else {
					version = defaultVersion.CloneFillWithZeros ();
					Version = version;
				}

				Version systemVersion;
				// ProductVersion falls back to the user-visible version. With name N, version V
				// and build B, the result reads "N V (V build version: B)".
				if (systemVersionStr == null || !Version.TryParse (systemVersionStr.Value, out systemVersion))
					systemVersion = version;

				var sb = new StringBuilder (Name);
				sb.AppendFormat (" {0} ({1}", version, systemVersion);
				if (buildVersion != null && !String.IsNullOrEmpty (buildVersion.Value))
					sb.AppendFormat (" build version: {0}", buildVersion.Value);
				sb.Append (')');
				FullVersionString = sb.ToString ();
				
				Flavor = version.ToString ();
			} catch {
				return false;
			}
			
			return true;
		}
	}
}
