using System;

using Foundation;
using AppKit;

namespace MacInstaller
{
	/// <summary>
	/// Empty view; it holds no logic of its own.
	/// </summary>
	[Register ("WizardPageInteractions")]
	public class WizardPageInteractions : WizardPageBase
	{
		#region Constructors
		public WizardPageInteractions (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		[Export ("initWithCoder:")]
		public WizardPageInteractions (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		#endregion

		void Initialize ()
		{
		}
		
		void ReleaseDesignerOutlets ()
		{
		}
	}
}
