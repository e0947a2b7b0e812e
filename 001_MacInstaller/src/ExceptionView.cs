/*
 * NSView subclass registered under its native name, with no drawing or state of its own; it serves
 * as the typed root view that ExceptionViewController loads from its nib.
 */
using System;
using System.Linq;

using AppKit;
using Foundation;
using ObjCRuntime;

namespace MacInstaller
{
	[Register ("ExceptionView")]
	public class ExceptionView : NSView
	{
		#region Constructors
		/* These two constructors are required for any object deriving from MonoMac.AppKit.NSView because they are the hooks
		 * used by MonoMac to construct the correct C# object when a managed object is needed to match an unmanaged one */

		public ExceptionView (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public ExceptionView (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		void Initialize ()
		{
		}
		#endregion
	}
}
