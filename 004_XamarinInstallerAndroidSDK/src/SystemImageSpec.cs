namespace Xamarin.Installer.AndroidSDK
{
	/// <summary>
	/// Specification of Android system image used in AVD creation
	/// </summary>
	public class SystemImageSpec
	{
		/// <summary>
		/// Defines some-SystemImage-related information.
		/// </summary>
		public SystemImageSpec()
		{
		}

		/// <summary>
		/// The Android ABI used by the system image
		/// </summary>
		/// <value>The ABI.</value>
		public AndroidSystemImageAbi ABI { get; set; }

		/// <summary>
		/// The tag used to identify the system image.
		/// </summary>
		/// <value>The tag.</value>
		public string Tag { get; set; }
	}
}
