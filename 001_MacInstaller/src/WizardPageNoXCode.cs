/*
 * Registers the native view class for the missing developer tool warning page; it has no outlets
 * or state, so initialisation and outlet release do nothing.
 */
using System;

using Foundation;
using AppKit;

namespace MacInstaller
{
	[Register ("WizardPageNoXCode")]
	public class WizardPageNoXCode : WizardPageBase
	{
		public WizardPageNoXCode (IntPtr handle)
			: base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public WizardPageNoXCode (NSCoder coder)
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
