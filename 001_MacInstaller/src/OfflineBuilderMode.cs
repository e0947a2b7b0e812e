/*
 * Declares the native window class that the builder window's XIB can create; both constructors run
 * Initialize, which does nothing.
 */
using System;
using System.Linq;
using Foundation;
using AppKit;
using Xamarin.Web.Installer;

namespace MacInstaller
{
    /// <summary>
    /// Register exposes the class to the Objective-C runtime under this name.
    /// </summary>
    [Register("OfflineBuilderMode")]
    public class OfflineBuilderMode : NSWindow
    {
        #region Constructors

        // Called when created from unmanaged code
        public OfflineBuilderMode(IntPtr handle) : base (handle)
        {
            Initialize();
        }
        
        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public OfflineBuilderMode(NSCoder coder) : base (coder)
        {
            Initialize();
        }

        // Shared initialization code
        void Initialize()
        {
        }
        
        #endregion
        
        void ReleaseDesignerOutlets()
        {
        }
    }
}
