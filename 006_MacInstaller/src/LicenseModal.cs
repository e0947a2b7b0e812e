using System;

using AppKit;
using Foundation;
using System.Linq;

using Mono.Unix;

using Xamarin.Web.Installer;

namespace MacInstaller
{
	#region Licence Modal

	/// <summary>
	/// Plain view for the license screen; the Register name must match the class name used in the
	/// XIB, or the view is created without it.
	/// </summary>
	[Register ("LicenseModal")]
	public class LicenseModal : NSView
	{
		#region Constructors

		// Called when created from unmanaged code
		public LicenseModal (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public LicenseModal (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		// Shared initialization code
		void Initialize ()
		{
		}

		#endregion
	}

	#endregion
}
