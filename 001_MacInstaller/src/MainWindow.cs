/*
 * NSWindow subclass registered under its native name so windows created from the nib get this
 * managed type. Its constructors only route to an empty Initialize, and it has no outlets to
 * release.
 */
using System;
using System.Linq;

using AppKit;
using Foundation;
using ObjCRuntime;

namespace MacInstaller
{
	[Register ("MainWindow")]
	public class MainWindow : NSWindow
	{
		#region Constructors
		/* These two constructors are required for any object deriving from MonoMac.AppKit.NSWindow because they are the hooks
		 * used by MonoMac to construct the correct C# object when a managed object is needed to match an unmanaged one */

		public MainWindow (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public MainWindow (NSCoder coder) : base (coder)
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
