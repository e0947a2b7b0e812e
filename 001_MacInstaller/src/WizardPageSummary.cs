/*
 * Registers the native view class for the summary page; it holds no outlets or state, so its
 * initialisation and outlet release have nothing to do.
 */
using System;

using Foundation;
using AppKit;

namespace MacInstaller
{
	[Register ("WizardPageSummary")]
	public class WizardPageSummary : WizardPageBase
	{
		public WizardPageSummary (IntPtr handle)
			: base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public WizardPageSummary (NSCoder coder)
			: base (coder)
		{
			Initialize ();
		}

		void Initialize ()
		{
		}

		#region Designer Outlets

		private void ReleaseDesignerOutlets ()
		{
		}

		#endregion
	}
}
