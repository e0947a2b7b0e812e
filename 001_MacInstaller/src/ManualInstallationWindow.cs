/*
 * Declares a window class loaded from a nib. Both constructors run an empty Initialize and it has
 * no outlets.
 */
using System;

using AppKit;
using Foundation;

namespace MacInstaller {
	[Register ("ManualInstallationWindow")]
	public class ManualInstallationWindow : NSWindow {
		public ManualInstallationWindow (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public ManualInstallationWindow (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		void Initialize ()
		{
		}

		void ReleaseDesignerOutlets ()
		{
		}
	}
}
