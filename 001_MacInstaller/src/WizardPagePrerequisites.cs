/*
 * Registers the native view class behind the prerequisites page; it carries no outlets or state,
 * so its initialisation and outlet release are empty.
 */
using System;

using Foundation;
using AppKit;

namespace MacInstaller
{
	[Register ("WizardPagePrerequisites")]
	public class WizardPagePrerequisites : WizardPageBase
	{
		public WizardPagePrerequisites (IntPtr handle)
			: base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public WizardPagePrerequisites (NSCoder coder)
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
