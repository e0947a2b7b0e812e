using System;

namespace Xamarin.Installer.AndroidSDK
{
	/// <summary>
	/// Information about an Android NDK
	/// </summary>
	public sealed class NdkInfo
	{
		/// <summary>
		/// Defines some-NDK related information.
		/// </summary>
		public NdkInfo()
		{
		}

		/// <summary>
		/// The Android NDK version (i.e. "r14", "r16", etc.)
		/// </summary>
		public string Version { get; set; }

		/// <summary>
		/// The Android NDK version tag (i.e. "b", "c", etc.)
		/// </summary>
		public string VersionTag { get; set; }

		/// <summary>
		/// The Android NDK URL
		/// </summary>
		public string Url { get; set; }

		/// <summary>
		/// The URL of the 32 bit version of the Android NDK
		/// </summary>
		public string Url32Bit { get; set; }

		/// <summary>
		/// The URL of the 64 bit version of the Android NDK
		/// </summary>
		public string Url64Bit { get; set; }

		/// <summary>
		/// The Android NDK's target host or directory
		/// </summary>
		public string TargetDir { get; set; }
	}
}
