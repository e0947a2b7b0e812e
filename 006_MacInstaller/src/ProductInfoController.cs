/*
 * Shows one installable software item as a row with an optional checkbox, an icon and a label
 * built from the item's name, version and state. The item comes in through the constructor. The
 * label, icon and enabled styling are applied in AwakeFromNib, once the outlets exist. Values set
 * before then are kept in fields that AwakeFromNib reads. Control updates go through
 * RunOnMainThread. Clicking the checkbox or the row raises Clicked, and the row flips the checkbox
 * itself only when it is enabled.
 */
using System;
using System.Linq;
using System.Text;

using AppKit;
using CoreGraphics;
using Foundation;

using Xamarin.Web.Installer;

namespace MacInstaller
{
    [Register ("ProductInfoController")]
    public class ProductInfoController : NSViewController
    {
        /// <summary>
        /// When false, AwakeFromNib hides the checkbox and slides the icon and label left by the
        /// checkbox's width.
        /// </summary>
        private bool showCheck;
        /// <summary>
        /// Checkbox state requested before the nib loaded; AwakeFromNib pushes it into Check, but
        /// only when showCheck is set.
        /// </summary>
        private bool isSelected;
        private bool enabled = true;
        private StringBuilder text;
        /// <summary>
        /// Index of the first character that SetInfo colors with VersionColor, or -1 when no
        /// version text has been added; versionLength is the length of that range.
        /// </summary>
        private int versionStart = -1;
        private int versionLength;
        /// <summary>
        /// Image given to IconImage before the Icon outlet existed; AwakeFromNib applies it.
        /// </summary>
        private NSImage icon;

        public NSColor VersionColor { get; set; } = NSColor.FromRgb(152, 152, 152);
        public NSColor DisabledColor { get; set; } = NSColor.LightGray;
        public NSColor EnabledColor { get; set; } = NSColor.Black;

        public ProductInfoController(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        [Export("initWithCoder:")]
        public ProductInfoController(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        public ProductInfoController() : base("ProductInfo", NSBundle.MainBundle)
        {
            Initialize();
        }

        /// <summary>
        /// Rejects a null item. isChecked only takes effect when showCheck is true, since
        /// AwakeFromNib applies the stored state only in that case.
        /// </summary>
        public ProductInfoController(bool showCheck, Installer.ISoftwareItem si, bool isChecked = false) : this()
        {
            if (si == null)
            {
                throw new ArgumentNullException(nameof(si));
            }

            this.showCheck = showCheck;

            isSelected = isChecked;
            SoftwareItem = si;
        }

        private void Initialize()
        {
            // Do nothing.
        }

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();

            View.Controller = this;

            if (icon != null) Icon.Image = icon;

            // SetInfo and SetEnabled run here because before the nib loads the outlets are null,
            // so both return or skip their work.
            SetInfo();
            SetEnabled();

            if (!showCheck)
            {
                // Example: with a 20-point-wide checkbox, an icon at x 30 moves to x 10, closing
                // the gap left by the hidden checkbox.
                nfloat delta = Check.Frame.Width;

                Check.Hidden = true;
                Icon.Frame = new CGRect(Icon.Frame.X - delta, Icon.Frame.Y, Icon.Frame.Width, Icon.Frame.Height);
                Info.Frame = new CGRect(Info.Frame.X - delta, Info.Frame.Y, Info.Frame.Width, Info.Frame.Height) ;
            }
            else
            {
                IsSelected = isSelected;
                // The checkbox toggles its own state, so this only raises Clicked; MouseUp flips
                // the checkbox by hand for clicks on the rest of the row.
                Check.Activated += (sender, e) => OnClicked();
            }
        }

        public void SetInfo()
        {
            if (Info == null)
            {
                return;
            }

            var item = SoftwareItem;

            text = new StringBuilder(item.Name);

            // VersionFull is preferred over VersionShort; with neither, no version text is added
            // and versionStart is left unchanged.
            if (!string.IsNullOrEmpty(item.VersionFull ?? item.VersionShort))
            {
                text.Append(' ');

                // versionStart points at the space, so the colored range includes it. Example: the
                // name "Tool" gives length 5 after the space, so versionStart is 4; appending
                // "1.2" makes the length 8 and versionLength 4, covering " 1.2".
                versionStart = text.Length - 1;

                text.Append(item.VersionFull ?? item.VersionShort);

                versionLength = text.Length - versionStart;
            }

            var state = Xamarin.Web.Installer.Utilities.GetStateInfoForProductSelectionItem(item);

            if (!string.IsNullOrEmpty(state))
            {
                // The state suffix comes after the version range, so it keeps the label's normal
                // color.
                text.Append($" ({state})");
            }

            // Without a version range or a version color, the plain string is assigned and the
            // label is not resized.
            if (versionStart < 0 || VersionColor == null)
            {
                Info.StringValue = text.ToString();               
            }
            else
            {
                var attributedText = new NSMutableAttributedString(text.ToString());

                attributedText.AddAttribute(NSStringAttributeKey.ForegroundColor, VersionColor, new NSRange(versionStart, versionLength));

                // Resizes the label to its text, then widens the row view so it ends at the
                // label's right edge; longer names give wider rows.
                RunOnMainThread(() =>
                {
                    Info.AttributedStringValue = attributedText;
                    Info.SizeToFit();

                    nfloat viewWidth = Info.Frame.X + Info.Frame.Width;

                    View.Frame = new CGRect(View.Frame.X, View.Frame.Y, viewWidth, View.Frame.Height);

                } );
            }

        }

        public bool IsSelected
        {
            // Reads the live checkbox, so this is false before the nib loads, whatever isSelected
            // holds.
            get => Check?.State == NSCellStateValue.On;

            set
            {
                RunOnMainThread(() =>
                {
                    // The field is updated as well, so a value set before loading survives until
                    // AwakeFromNib applies it.
                    isSelected = value;
                    if (Check != null)
                    {
                        Check.State = value ? NSCellStateValue.On : NSCellStateValue.Off;
                    }
                }
                );
            }
        }

        public NSImage IconImage
        {
            get => Icon?.Image;

            set
            {
                RunOnMainThread(() =>
                {
                    if (Icon == null)
                    {
                        icon = value;
                    }
                    else
                    {
                        Icon.Image = value;
                    }
                }
                );
            }
        }

        public NSFont Font => Info?.Font;

        public string Text
        {
            get
            {
                if (Info == null)
                {
                    // Before the nib loads, falls back to the text SetInfo built, or an empty
                    // string if SetInfo never ran.
                    return text == null ? string.Empty : text.ToString();
                }

                return Info.StringValue;
            }
        }

        public event EventHandler Clicked;

        public Installer.ISoftwareItem SoftwareItem { get; }

        public bool Enabled
        {
            get => enabled;
            set
            {
                enabled = value;
                SetEnabled();
            }
        }

        public bool AcceptsFirstMouse(NSEvent theEvent) => true;

        public override void MouseUp(NSEvent theEvent)
        {
            // Disabled rows and any event other than a left-button release are ignored.
            if (!enabled || theEvent.Type != NSEventType.LeftMouseUp)
            {
                return;
            }

            // Flips the checkbox by hand, then raises Clicked just as a direct checkbox click
            // does.
            Check.State = Check.State == NSCellStateValue.On ? NSCellStateValue.Off : NSCellStateValue.On ;
            OnClicked();
        }

        private void OnClicked() => Clicked?.Invoke(this, EventArgs.Empty);

        private void SetEnabled()
        {
            RunOnMainThread(() =>
            {
                if (Check != null)
                {
                    Check.Enabled = enabled;
                }

                if (Icon != null)
                {
                    Icon.Enabled = enabled;
                }

                if (Info != null)
                {
                    Info.Enabled = enabled;
                    // The label's text color follows the enabled state, using EnabledColor or
                    // DisabledColor.
                    Info.TextColor = enabled ? EnabledColor : DisabledColor;
                }
            }
            );
        }

        /// <summary>
        /// Every control update goes through here: the action is passed to InvokeOnMainThread
        /// inside the using scope of ThreadWrapper.Get().
        /// </summary>
        private void RunOnMainThread(Action code)
        {
            using (ThreadWrapper.Get())
            {
                InvokeOnMainThread(() => code());
            }
        }

        public new ProductInfo View => (ProductInfo)base.View;

        [Outlet]
        private NSButton Check { get; set; }

        [Outlet]
        private NSImageView Icon { get; set; }

        [Outlet]
        private NSTextField Info { get; set; }

        private void ReleaseDesignerOutlets()
        {
            if (Check != null)
            {
                Check.Dispose();
                Check = null;
            }

            if (Icon != null)
            {
                Icon.Dispose();
                Icon = null;
            }

            if (Info != null)
            {
                Info.Dispose();
                Info = null;
            }
        }
    }
}
