/*
 * Manages a scrollable stack of child views loaded from the ScrollableCustomViewContainer nib.
 * Children added before AwakeFromNib are queued and attached once the outlets are connected; after
 * that they go straight into the container outlet. AdjustSize grows the container to fit its
 * lowest-reaching child and scrolls to its far edge, so callers add views and then resize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Foundation;
using AppKit;
using CoreGraphics;

namespace MacInstaller
{
    [Register ("ScrollableCustomViewContainerController")]
    public class ScrollableCustomViewContainerController: NSViewController
    {
        #region Private Variables
        /// <summary>
        /// Set in AwakeFromNib; until then the outlets are not connected and AddChildView only
        /// queues.
        /// </summary>
        private bool awake;
        /// <summary>
        /// Pending children; created lazily on the first early add and set back to null once
        /// flushed.
        /// </summary>
        private List<NSView> views;
        #endregion

        #region Constructors
        public ScrollableCustomViewContainerController (IntPtr handle) : base (handle)
        {
            Initialize ();
        }

        [Export ("initWithCoder:")]
        public ScrollableCustomViewContainerController (NSCoder coder) : base (coder)
        {
            Initialize ();
        }

        public ScrollableCustomViewContainerController () : base ("ScrollableCustomViewContainer", NSBundle.MainBundle)
        {
            Initialize ();
        }

        // Shared initialization code
        void Initialize ()
        {
        }
        #endregion
        
        #region Override Methods
        public override void AwakeFromNib ()
        {
            base.AwakeFromNib ();
            awake = true;

            // Add views that were queued before the nib was loaded
            if (this.views != null && this.views.Count > 0) {
                foreach (var view in views) {
                    if (view == null)
                        continue;
                    AddChildView (view);
                }
                this.views.Clear ();
                this.views = null;
                AdjustSize ();
            }
        }
        #endregion
        
        #region Public Properties
        /// <summary>
        /// Throws InvalidCastException if the nib's root view is not a
        /// ScrollableCustomViewContainer.
        /// </summary>
        public new ScrollableCustomViewContainer View { get { return (ScrollableCustomViewContainer)base.View; } }
        /// <summary>
        /// Returns CGRect.Empty while the container outlet is not yet connected.
        /// </summary>
        public CGRect ContainerFrame { get { if (ContainerWidget == null) return CGRect.Empty; return ContainerWidget.Frame; } }
        #endregion

        #region Public Methods
        /// <summary>
        /// By default no resize happens, so callers adding several children can call AdjustSize
        /// once at the end.
        /// </summary>
        public void AddChildView (NSView child, bool adjustSize = false)
        {
            if (child == null)
                return;

            if (!this.awake) {
                if (views == null)
                    views = new List<NSView> ();
                views.Add (child);
                return;
            }

            // Requires the ContainerWidget outlet to be connected, which holds once awake is true.
            this.ContainerWidget.AddSubview (child);

            if (adjustSize)
                AdjustSize ();
        }

        /// <summary>
        /// Does nothing when there is no container or it has no subviews, leaving the frame
        /// unchanged.
        /// </summary>
        public void AdjustSize ()
        {
            if (this.ContainerWidget == null || this.ContainerWidget.Subviews == null || this.ContainerWidget.Subviews.Length == 0)
                return;

            nfloat height = 0;
            foreach (var subview in this.ContainerWidget.Subviews) {
                if (subview == null)
                    continue;
                // Height is the largest Y + Height over all subviews, e.g. children at Y=0, H=40
                // and Y=50, H=30 give 80.
                if (subview.Frame.Y + subview.Frame.Height > height) {
                    height = subview.Frame.Y + subview.Frame.Height;
                }
            }

            // Keeps origin and width and never shrinks below the scroll view's height: 80 needed
            // inside a 200-tall scroll view gives 200.
            this.ContainerWidget.Frame = new CGRect (this.ContainerWidget.Frame.X, this.ContainerWidget.Frame.Y, this.ContainerWidget.Frame.Width, Math.Max (height, ScrollViewWidget.Frame.Height));
            // Scrolls so the visible region ends at the container's maximum Y, e.g. container Y=0,
            // height 300, visible 200 gives scroll point y=100.
            this.ScrollViewWidget.ContentView.ScrollToPoint (new CGPoint (0, this.ContainerWidget.Frame.GetMaxY () - this.ScrollViewWidget.Bounds.Height));
        }
        #endregion Public Methods
        
        #region Private Properties
        [Outlet]
        NSView ContainerWidget { get; set; }

        [Outlet]
        NSScrollView ScrollViewWidget { get; set; }
        #endregion

        #region Release Methods
        /// <summary>
        /// Disposes the scroll view before the container and nulls both so later null checks see
        /// them as gone.
        /// </summary>
        void ReleaseDesignerOutlets ()
        {
            if (this.ScrollViewWidget != null) {
                this.ScrollViewWidget.Dispose ();
                this.ScrollViewWidget = null;
            }
            if (this.ContainerWidget != null) {
                this.ContainerWidget.Dispose ();
                this.ContainerWidget = null;
            }
        }

        #endregion
    }
}
