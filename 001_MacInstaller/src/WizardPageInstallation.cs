/*
 * Installation-progress page view with no behaviour of its own: both native constructors call an
 * empty Initialize, and ReleaseDesignerOutlets releases nothing.
 */
using System;

using Foundation;
using AppKit;

namespace MacInstaller
{
	[Register ("WizardPageInstallation")]
	public class WizardPageInstallation : WizardPageBase
	{
		#region Constructors

		public WizardPageInstallation (IntPtr handle)
			: base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public WizardPageInstallation (NSCoder coder)
			: base (coder)
		{
			Initialize ();
		}

		void Initialize ()
		{
		}
		#endregion

		void ReleaseDesignerOutlets ()
		{
		}
	}
}
