/*
 * Camera setting of an Android virtual device. The member names are written as they are into the
 * device's config.ini (hw.camera.front / hw.camera.back), which is why they are lower case; the
 * manifest names them without regard to case.
 */
namespace Xamarin.Installer.Common
{
	public enum AVDCameraType
	{
		none,
		emulated,
		webcam0
	}
}
