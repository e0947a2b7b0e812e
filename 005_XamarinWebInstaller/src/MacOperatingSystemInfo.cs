/*
 * Reads the running macOS name, version strings and 64-bit support once, at construction. The
 * constructor first tries the system version property list. If that file is missing, unreadable or
 * throws, a fixed name, an all-zero version and the runtime's own OS version string are used
 * instead. The 64-bit flag is set separately, from sysctl with a generic check as fallback.
 */
using System;
using System.IO;
using System.Text;

using Foundation;
using CoreFoundation;

using Mono.Unix.Native;

using Xamarin.Installer.Common;
using Xamarin.MacDev;

namespace Xamarin.Web.Installer
{
	/// <summary>
	/// Implements <see cref="OperatingSystemInfo" /> to provide MacOS/X specific
	/// OS information
	/// </summary>
	public class MacOperatingSystemInfo : OperatingSystemInfo
	{
		const string DEFAULT_OS_NAME       = "Mac OS/X";
		static readonly Version defaultVersion = new Version (0, 0, 0, 0);
		
		/// <summary>
		/// Initializes a new instance of the <see cref="MacOperatingSystemInfo"/> class.
		/// </summary>
		public MacOperatingSystemInfo ()
		{
			// A false result overwrites all four fields, including any set before a failure
			// partway through the read.
			if (!ReadVersionFromSystem ()) {
				Name = DEFAULT_OS_NAME;
				Version = defaultVersion.CloneFillWithZeros();
				FullVersionString = Environment.OSVersion.VersionString;
				Flavor = Environment.OSVersion.Platform.ToString ();
			}

			Is64Bit = Check64Bit ();
		}

		bool Check64Bit ()
		{
			bool assumed = Utilities.Generic64BitOSCheck();
			string sysctlOutput;

			// sysctl must succeed and print an integer. Only 1 counts as 64-bit, any other integer
			// means not, and a failure keeps the generic guess.
			if (Utilities.RunSysctl("hw.optional.x86_64", out sysctlOutput, true) && Int32.TryParse(sysctlOutput, out int bit)) {
				assumed = bit == 1;
			}

			return assumed;
		}

		bool ReadVersionFromSystem ()
		{
			// The leading separator makes the path absolute
			// (/System/Library/CoreServices/SystemVersion.plist); Path.Combine alone would give a
			// relative path.
			string sysVersionPath = Path.DirectorySeparatorChar + Path.Combine ("System", "Library", "CoreServices", "SystemVersion.plist");
			if (!File.Exists (sysVersionPath)) {
				return false;
			}

			try {
				PDictionary dict;
				if(!Utilities.LoadPlist(sysVersionPath, out dict)) {
					return false;
				}

				PString buildSt = null;
				dict.TryGetValue<PString> ("ProductBuildVersion", out buildSt);
			
				PString productSt = null;
				dict.TryGetValue<PString> ("ProductName", out productSt);

				PString userVisSt = null;
				dict.TryGetValue<PString> ("ProductUserVisibleVersion", out userVisSt);

				PString productVersionSt = null;
				dict.TryGetValue<PString> ("ProductVersion", out productVersionSt);
			
				if (productSt != null && !String.IsNullOrEmpty (productSt.Value)) {
					Name = productSt.Value;
				} else {
					Name = DEFAULT_OS_NAME;
				}
			
				Version userVisibleVersion;
				if (userVisSt != null && Version.TryParse (userVisSt.Value, out userVisibleVersion)) {
					Version = userVisibleVersion;
				} else {
					userVisibleVersion = defaultVersion.CloneFillWithZeros ();
					Version = userVisibleVersion;
				}

				Version internalVersion;
				// Without a parsable ProductVersion, the internal version mirrors the user-visible
				// one, so the full string still has both parts.
				if (productVersionSt == null || !Version.TryParse (productVersionSt.Value, out internalVersion)) {
					internalVersion = userVisibleVersion;
				}
		
				// Example: name N, user version 1.2, product version 1.2.3 and build B7 give "N
				// 1.2 (1.2.3 build version: B7)". With no build the suffix is dropped, but the
				// closing parenthesis stays.
				var sb = new StringBuilder (Name);
				sb.AppendFormat (" {0} ({1}", userVisibleVersion, internalVersion);
				if (buildSt != null && !String.IsNullOrEmpty (buildSt.Value)) {
					sb.AppendFormat (" build version: {0}", buildSt.Value);
				}
				sb.Append (')');
			
				FullVersionString = sb.ToString ();
				Flavor = userVisibleVersion.ToString ();
			} catch {
				return false;
			}

			return true;
		}
	}
}
