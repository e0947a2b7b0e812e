/*
 * Data holders for Android emulator setup: one says which system image tags and ABIs to fetch, the
 * other holds the settings of a single virtual device. Neither type checks or acts on its values;
 * callers fill them in and read them back.
 */
using System.Collections.Generic;

using Xamarin.Installer.AndroidSDK;

namespace Xamarin.Web.Installer
{
	/// <summary>
	/// The two DownloadAll flags sit beside the Tags and ABIs lists, but nothing here ties them
	/// together, so a caller can set a flag and fill the matching list at once.
	/// </summary>
	public class AndroidSystemImageOptions
	{
		public IList <string> Tags { get; set; }
		public IList <AndroidSystemImageAbi> ABIs { get; set; }
		public bool DownloadAllABIs { get; set; }
		public bool DownloadAllTags { get; set; }
	}

	/// <summary>
	/// Almost every setting is a nullable value type, so null stays distinct from an explicit false
	/// or zero. Name, BasePlatform, SkinName, CPUModel and the two lists are reference types and
	/// can also be null.
	/// </summary>
	public sealed class AvdInfo
	{
		public uint?   SdCardSize           { get; set; }
		public uint?   DataPartitionSize    { get; set; }
		public uint?   RamSize              { get; set; }
		public string  Name                 { get; set; }
		public string  BasePlatform         { get; set; }
		public string  SkinName             { get; set; }
		public bool?   SkinDynamic          { get; set; }
		public uint?   LcdDensity           { get; set; }
		public bool?   Accelerometer        { get; set; }
		public bool?   AudioOutput          { get; set; }
		public bool?   AudioInput           { get; set; }
		public AVDCameraType? CameraBack    { get; set; }
		public AVDCameraType? CameraFront   { get; set; }
		public bool?   Battery              { get; set; }
		public bool?   TouchScreen          { get; set; }
		public bool?   Gps                  { get; set; }
		public uint?   HeapSize             { get; set; }
		public bool?   GsmModem             { get; set; }
		public bool?   KeyboardLid          { get; set; }
		public bool?   Keyboard             { get; set; }
		public bool?   GPUEnabled           { get; set; }
		public bool?   OrientationSensor    { get; set; }
		public bool?   ProximitySensor      { get; set; }
		public bool?   TrackBall            { get; set; }
		public string  CPUModel             { get; set; }
		public uint?   CPUCores             { get; set; }
		public bool?   DPad                 { get; set; }
		public bool?   MainKeys             { get; set; }
		public IList <AndroidSystemImageAbi> ABIs {
			get;
			set;
		}
		public IList <string > Tags {
			get;
			set;
		}
	}
}
