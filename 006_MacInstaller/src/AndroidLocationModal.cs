using System;

using AppKit;
using Foundation;
using System.Linq;

using Mono.Unix;

using Xamarin;
using Xamarin.Web.Installer;

namespace MacInstaller
{
	/// <summary>
	/// Plain view for the Android location dialog; the Register name must match the XIB so the view
	/// loads as this type.
	/// </summary>
	[Register("AndroidLocationModal")]
	public class AndroidLocationModal : NSView
	{
		#region Constructors

		// Called when created from unmanaged code
		public AndroidLocationModal(IntPtr handle) : base(handle)
		{
			Initialize();
		}

		// Called when created directly from a XIB file
		[Export("initWithCoder:")]
		public AndroidLocationModal(NSCoder coder) : base(coder)
		{
			Initialize();
		}

		// Shared initialization code
		void Initialize()
		{
		}

		#endregion
	}
}
