/*
 * An empty NSView subclass registered under its class name so nib files can create it; the
 * container controller casts its root view to this type.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;

namespace MacInstaller
{
    [Register ("ScrollableCustomViewContainer")]
    public class ScrollableCustomViewContainer: NSView
    {
        #region Constructors
        public ScrollableCustomViewContainer (IntPtr handle) : base (handle)
        {
            Initialize ();
        }

        [Export ("initWithCoder:")]
        public ScrollableCustomViewContainer (NSCoder coder) : base (coder)
        {
            Initialize ();
        }

        void Initialize ()
        {
        }
        #endregion
    }
}
