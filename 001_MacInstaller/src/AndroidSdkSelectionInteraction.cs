/*
 * Declares the view class that the Android SDK selection nib loads into. Both constructors run an
 * empty Initialize and it has no outlets, so the controller does all the work.
 */
using System;

using AppKit;
using CoreGraphics;
using Foundation;

using Xamarin.Installer.AndroidSDK;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;
using Xamarin.Web.Installer.Installer.AndroidSoftwareItem;

namespace MacInstaller {
	[Register ("AndroidSdkSelectionInteraction")]
	public class AndroidSdkSelectionInteraction : NSView {
		public AndroidSdkSelectionInteraction (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public AndroidSdkSelectionInteraction (NSCoder coder) : base (coder)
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
