/*
 * Gives wizard page views their shared look: a transparent custom box with a black line border, no
 * title and a near-white fill. Title and title position are fixed, and setting either one throws
 * NotSupportedException.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;

namespace MacInstaller
{
    [Register ("WizardPageBase")]
    public class WizardPageBase : NSBox
    {
        public WizardPageBase (IntPtr handle) : base (handle)
        {
            Initialize();
        }

        [Export ("initWithCoder:")]
        public WizardPageBase (NSCoder coder) : base (coder)
        {
            Initialize();
        }

        void Initialize()
        {
            Transparent = true;
            BoxType = NSBoxType.NSBoxCustom;
            BorderColor = NSColor.Black;
            BorderType = NSBorderType.LineBorder;
        } 

        public override string Title
        {
            get { return null; }
            set { throw new NotSupportedException("Box title cannot be set on a wizard page."); }
        }

        public override NSTitlePosition TitlePosition
        {
            get { return NSTitlePosition.NoTitle; } 
            set { throw new NotSupportedException("Title position cannot be set on a wizard page."); }
        }

        public override void DrawRect(CGRect dirtyRect)
        {
            var context = NSGraphicsContext.CurrentContext.GraphicsPort;
            // Fills only the dirty area with RGB 252, 252, 252 before the base class draws the
            // border on top.
            NSColor.FromRgb(252, 252, 252).SetFill();
            NSBezierPath.FillRect(dirtyRect);
            base.DrawRect(dirtyRect);
        }
    }
}
