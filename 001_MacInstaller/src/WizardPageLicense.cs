/*
 * Registers the native view class behind the licences page; it holds no outlets or state, so its
 * initialisation and outlet release are empty.
 */
using System;

using Foundation;
using AppKit;

namespace MacInstaller
{
	[Register ("WizardPageLicense")]
	public class WizardPageLicense : WizardPageBase
	{
		public WizardPageLicense (IntPtr handle)
			: base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public WizardPageLicense (NSCoder coder)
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
