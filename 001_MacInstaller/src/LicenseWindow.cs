/*
 * Window subclass registered as LicenseWindow so the nib can create it; it adds no behaviour of
 * its own.
 */
using System;
using Foundation;
using AppKit;
using CoreGraphics;

namespace MacInstaller {

	[Register ("LicenseWindow")]
	public class LicenseWindow : NSWindow {
		
		#region Ctors

		public LicenseWindow (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public LicenseWindow (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		#endregion

		// Shared initialization code
		void Initialize ()
		{
		}

		void ReleaseDesignerOutlets ()
		{
		}
	}
}
