/*
 * The host platform the Android SDK is installed for. The program is the Mac installer, so every
 * host that is not Windows, Linux included, counts as the Mac.
 */
using System;

namespace Xamarin.Installer.AndroidSDK
{
	sealed class AndroidSDKContext
	{
		public static AndroidSDKContext Instance { get; } = new AndroidSDKContext ();

		public AndroidSDKPlatform Platform { get; private set; }

		AndroidSDKContext ()
		{
			Platform = OperatingSystem.IsWindows () ? AndroidSDKPlatform.Windows : AndroidSDKPlatform.Mac;
		}
	}
}
