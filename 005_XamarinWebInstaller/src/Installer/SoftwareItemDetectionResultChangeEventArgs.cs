/*
 * Reports a software item together with its new detection result to listeners.
 */
using System;
namespace Xamarin.Web.Installer.Installer
{
	public class SoftwareItemDetectionResultChangeEventArgs : EventArgs
	{
		public SoftwareItemDetectionResult DetectionResult { get; set; }
		public ISoftwareItem SoftwareItem { get; set; }
	}
}
