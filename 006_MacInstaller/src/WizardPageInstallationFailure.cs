/*
 * View class for the installation failure page; both of its constructors call Initialize, which
 * does nothing.
 */
using System;

using Foundation;
using AppKit;

namespace MacInstaller
{
	[Register ("WizardPageInstallationFailure")]
	public class WizardPageInstallationFailure : WizardPageBase
	{
		#region Constructors
		public WizardPageInstallationFailure (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		[Export ("initWithCoder:")]
		public WizardPageInstallationFailure (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		#endregion

		void Initialize ()
		{
		}
	}
}
