/*
 * Compile-time names for the installer: manifest and resource file names, base addresses for
 * downloads and the network check, temp and offline storage folder names, headless flag file paths
 * and product names. Nested classes group the keys used by manual installation documents, Android
 * image defaults, interaction IDs and selection options. FWLink builds help and legal link
 * addresses from numeric IDs or from the names of its own properties.
 */
namespace Xamarin.Web.Installer
{
	using System;
	using System.Reflection;
	using Xamarin.Installer.AndroidSDK;

	public static class Constants
	{
		public const string InstallationManifestName = "InstallationManifest.xml";
		public const string InstallationSizesName    = "InstallationSizes.xml";
		public const string InstallationManifestResourceName = "InstallationManifest.xml";
		public const string InstallationSizesResourceName    = "InstallationSizes.xml";
		public const string AddonsListName           = "addons_list-2.xml";

		// For dynamic manifest
		public const string UniversalManifestBaseUrl = "Mac/Universal/";

		public const string XamarinInstallerDownloadsBaseUrl = "https://www.xamarin.com/installer_assets/v3/";

		public const string BaseTempSubdirectoryName          = "Universal";

		/// <summary>
		/// Declared static readonly, not const, so callers read the value at run time instead of
		/// having it copied into them at compile time.
		/// </summary>
		public static readonly string DefaultOfflineStorePath = "files";
		public const string UniversalManifestBaseUrlSuffix = "";
		public const string NetworkAvailableCheckUrl = "http://microsoft.com";
		public const string PlatformName             = "Mac";
		public const string MSBuildAndroidRoot       = "Android";
		public const string MonoTouchHeadlessFlagFile  = "/tmp/MONOTOUCH_HEADLESS_INSTALL";
		public const string MonoAndroidHeadlessFlagFile = "/tmp/MONODROID_HEADLESS_INSTALL";

		public const bool UsesAnalytics = false;

		static Constants()
		{
		}

		public const string ProductName                     = "Visual Studio";
        public const string MSBuildVendorRoot               = "Xamarin";

		/// <summary>
		/// Each property builds its string through Create on every read; nothing is cached.
		/// </summary>
		public static class FWLink {
			public static string PrivacyStatement {
				get {
					return Create ("824704");
				}
			}

			public static string LicenseTerms {
				get {
					return Create ("847756");
				}
			}

			public static string Documentation {
				get {
					return Create ("848438");
				}
			}

			public static string Support {
				get {
					return Create ("847758");
				}
			}

			public static string ThirdPartyNotices {
				get {
					return Create ("847760");
				}
			}

			public static string ReleaseNotes {
				get {
					return Create ("847807");
				}
			}

			/// <summary>
			/// A string that parses as an int is put straight into the forwarding link.
			/// int.TryParse also accepts a sign or surrounding spaces, so "-5" is used as written.
			/// Any other string must name a public static property of FWLink, whose value is
			/// returned, so Create("Support") equals the Support property. Anything else, such as
			/// "abc", throws ArgumentException.
			/// </summary>
			public static string Create (string linkID)
			{
				if (int.TryParse (linkID, out int _)) {
					return String.Format ("https://go.microsoft.com/fwlink?linkid={0}", linkID);
				} else {
					// The lookup is case-sensitive, so "support" does not match Support.
					PropertyInfo prop = typeof (FWLink).GetProperty (linkID, BindingFlags.Public | BindingFlags.Static);
					if (prop != null)
						return (string) prop.GetValue (null);
					throw new ArgumentException (String.Format ("Invalid LinkID '{0}'", linkID), linkID);
				}
			}
		}

		public static class ProductNames
		{
			public const string Android              = "Xamarin.Android";
			public const string MonoTouch            = "Xamarin.iOS";
			public const string MonoTouchForVS       = "Xamarin.iOS for Visual Studio";
			public const string XamarinForVS         = "Xamarin";
			public const string UniversalInstaller   = "Xamarin";
		}

		public static class Android
		{
			public const string DefaultTag = "default";
			public const AndroidSystemImageAbi DefaultABI = AndroidSystemImageAbi.X86;
		}

		/// <summary>
		/// In this class and the manual-installation classes below, each constant's value is
		/// spelled the same as its own name.
		/// </summary>
		public static class CommonManualInstallationDocVariables
		{
			public const string Name = "Name";
			public const string Url = "Url";
			public const string Version = "Version";
		}

		public static class AndroidManualInstallationDocVariables
		{
			public const string TargetDir = "TargetDir";
			public const string Platforms = "Platforms";
			public const string NDKTargetDir = "NDKTargetDir";
			public const string NDKUrl = "NDKUrl";
			public const string NDKVersion = "NDKVersion";
		}

		public static class AndroidManualInstallationDocConditions
		{
			public const string TargetDirIsLibrary = "TargetDirIsLibrary";
			public const string NDKTargetDirIsLibrary = "NDKTargetDirIsLibrary";
			public const string NeedMainSDK = "NeedMainSDK";
			public const string NeedNDK = "NeedNDK";
		}

		public static class CommonManualInstallationDocExecutables
		{
			public const string TerminalApp = "TerminalApp";
		}

		public static class AndroidManualInstallationDocExecutables
		{
			public const string SdkManager = "SdkManager";
			public const string AvdManager = "AvdManager";
		}

		public static class ManualInstructionsDefaults
		{
			/// <summary>
			/// The value is ready HTML markup, and the leading newline of the verbatim string is
			/// part of it.
			/// </summary>
			public const string NotAvailableHTML = @"
<html>
<head><title>Manual installation instructions not available</title></head>
<body>
<p>We apologize but manual installation instructions cannot be generated at this point.</p>
</body>
";
		}

		public static class Interactions {
			// Don't use ID 0
			public const int AndroidSelectSdk        = 1;
			public const int MfAKillVS               = 2;
		}

		public static class SelectionOptions {
			public const string XISDK = "XISDK";
			public const string XASDK = "XASDK";
		}
	}
}
