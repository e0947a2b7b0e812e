/*
 * A nib-backed NSWindow that adds nothing to its base. ManualInstallationWindowController casts
 * its window to this type.
 */
using System;

using Foundation;
using AppKit;

namespace MacInstaller
{
	[Register ("ManualInstallationWindow")]
	public class ManualInstallationWindow : NSWindow
	{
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
