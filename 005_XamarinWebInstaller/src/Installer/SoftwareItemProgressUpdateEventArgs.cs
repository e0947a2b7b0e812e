/*
 * Progress event data whose percentage defaults to 0 within a default range of 0 to 100. Start and
 * End exclude each other: setting either to true clears the other, while setting either to false
 * leaves the other unchanged.
 */
using System;

namespace Xamarin.Web.Installer.Installer
{
	public sealed class SoftwareItemProgressUpdateEventArgs : EventArgs
	{
		bool start;
		bool end;

		public SoftwareItemProgressUpdateEventArgs()
		{
			ProgressPercentage = 0;
			Min                = 0;
			Max                = 100;
		}

		public double ProgressPercentage { get; internal set; }
		public bool Start {
			get {
				return start;
			}
			internal set {
				start = value;
				if (start)
					end = false;
			}
		}

		public bool End {
			get {
				return end;
			}
			internal set {
				end = value;
				if (end)
					start = false;
			}
		}
		
		public double Min { get; internal set; }
		public double Max { get; internal set; }
	}
}
