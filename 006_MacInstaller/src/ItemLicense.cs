using System;
using AppKit;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;
using Foundation;

namespace MacInstaller {
	/// <summary>
	/// Carries the item whose license was requested. The constructor rejects null, so SoftwareItem
	/// is never null.
	/// </summary>
	public class ShowLicenseEventArgs : EventArgs
	{
		public ShowLicenseEventArgs(ISoftwareItem item)
		{
			if (null == item)
				throw new ArgumentNullException("item");
			SoftwareItem = item;
		}
		public ISoftwareItem SoftwareItem { get; private set; }
	}

	[Register("ItemLicense")]
	public class ItemLicense : NSView
	{
		public ItemLicense (IntPtr handle) : base (handle)
		{
			Initialize();
		}

		[Export("initWithCoder:")]
		public ItemLicense (NSCoder coder)
			: base (coder)
		{
			Initialize();
		}

		private void Initialize()
		{
		}
	}
	
	/// <summary>
	/// Wraps icon, component name and license button
	/// </summary>
	[Register("ItemLicenseController")]
	public class ItemLicenseController : AppKit.NSViewController
	{
        #region Constructors

        /// <summary>
        /// Stays null when the controller is created from a handle or a coder. The name label then
        /// falls back to "Unnamed Component".
        /// </summary>
        private ISoftwareItem softwareItem;
        // Called when created from unmanaged code
        public ItemLicenseController (IntPtr handle) : base (handle)
		{
            Initialize();
		}
		
		// Called when created directly from a XIB file
		[Export("initWithCoder:")]
		public ItemLicenseController (NSCoder coder) 
			: base (coder)		
		{
            Initialize();
		}
		
		// Call to load from the XIB/NIB file
		public ItemLicenseController (ISoftwareItem item) 
			: base ("ItemLicense", NSBundle.MainBundle)		
		{
			if (null == item)
				throw new ArgumentNullException("item");
			this.softwareItem = item;
            Initialize();
		}
        #endregion

        #region events
        public event EventHandler<ShowLicenseEventArgs> ShowLicense;
		#endregion

		//strongly typed view accessor
		public new ItemLicense View {
			get {
				return (ItemLicense)base.View;
			}
		}

		#region Views
		[Outlet]
		NSTextField ComponentName { get; set;}
		
		[Outlet]
		NSButton ViewLicense { get; set;}
		#endregion

		void ReleaseDesignerOutlets()
		{
			if (ViewLicense != null)
			{
				ViewLicense.Dispose ();
				ViewLicense = null;
			}
			if (ComponentName != null)
			{
				ComponentName.Dispose ();
				ComponentName = null;
			}
		}

        private void Initialize()
        {
            
        }

        public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
			//wire up events
			ViewLicense.Activated+= (sender, e) => OnShowLicense();
			//wire up view
			ComponentName.StringValue = softwareItem == null ? "Unnamed Component" : softwareItem.Name;
			ComponentName.SizeToFit ();
			// The view's width is set so it ends at the name label's right edge. For example, a
			// label at X 40 with width 120 gives a width of 160.
			var width = ComponentName.Frame.X + ComponentName.Frame.Width;
			View.Frame = new CoreGraphics.CGRect(View.Frame.X, View.Frame.Y, width, View.Frame.Height);
        }

        private void OnShowLicense()
        {
			// With no subscribers, or no item (a controller made from a handle or coder), a click
			// on the license button does nothing.
			if (ShowLicense == null || softwareItem == null)
				return;
			ShowLicense(this, new ShowLicenseEventArgs(softwareItem));
		}
	}
}
