/*
 * A view controller that loads the dependency-row nib and, once its outlets are connected, fills
 * them with a fixed product title, a version label and two version choices. The nib connects the
 * three outlets, and AwakeFromNib reads them afterwards.
 */
using System;
using Foundation;
using AppKit;

namespace MacInstaller
{
    [Register("VersionedProductDependencyItemController")]
    public class VersionedProductDependencyItemController : NSViewController
    {
        public VersionedProductDependencyItemController(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        [Export("initWithCoder:")]
        public VersionedProductDependencyItemController(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        /// <summary>
        /// Loads the nib of this name from the main bundle.
        /// </summary>
        public VersionedProductDependencyItemController() : base("VersionedProductDependencyItem", NSBundle.MainBundle)
        {
            Initialize();
        }

        public new VersionedProductDependencyItem View
        {
            // Casts the nib's root view, so that root must be a VersionedProductDependencyItem or
            // the cast throws.
            get { return (VersionedProductDependencyItem) base.View; }
        }

        void Initialize()
        {
        }

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();

            Name.Title = ".NET Core!";

            VersionLabel.StringValue = "Version : ";

            Version.Add(new NSString("1.0"));
            Version.Add(new NSString("2.0"));
            // Index 0 is the first item added, so "1.0" shows at first.
            Version.SelectItem(0);
        }

        [Outlet]
        NSButton Name { get; set; }

        [Outlet]
        NSTextField VersionLabel { get; set; }

        [Outlet]
        NSComboBox Version { get; set; }

        /// <summary>
        /// Each outlet is checked for null, so outlets that were never connected are skipped.
        /// </summary>
        void ReleaseDesignerOutlets()
        {
            if (Name != null)
            {
                Name.Dispose();
                Name = null;
            }

            if (VersionLabel != null)
            {
                VersionLabel.Dispose();
                VersionLabel = null;
            }

            if (Version != null)
            {
                Version.Dispose();
                Version = null;
            }
        }
    }
}
