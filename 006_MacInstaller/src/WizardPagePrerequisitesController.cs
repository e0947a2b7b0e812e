/*
 * Builds the confirmation page that lists every software item still needing installation, then
 * starts their downloads. Activated walks InstallationState.Instance.SoftwareItems twice. The
 * first pass creates one ProductInfoController per pending item, totals the download size and
 * notes whether any item carries a license. After the inherited ArrangeProductInfo lays the rows
 * out in the Products view and the title and bullet are set, the second pass enqueues each item's
 * downloads before TasksManager starts them. The Licenses page is also disabled here when no
 * pending item has a license.
 */
using Foundation;
using System;
using Xamarin.Web.Installer;
using System.Collections.Generic;
using AppKit;

namespace MacInstaller
{
	[Register("WizardPagePrerequisites")]
	public class WizardPagePrerequisites : WizardPageBase
	{
		public WizardPagePrerequisites (IntPtr handle) : base (handle)
		{
            Initialize();
		}

        [Export("initWithCoder:")]
        public WizardPagePrerequisites(NSCoder coder)
            : base(coder)
        {
            Initialize();
        }

        private void Initialize()
        {
            
        }

        void ReleaseDesignerOutlets()
        {
        }
    }

    [Register("WizardPagePrerequisitesController")]
    public class WizardPagePrerequisitesController : WizardPageProductListController
	{	
		static readonly string title = "We’ll install the following {0} component{1}";
        /// <summary>
        /// This is an instance field rather than a constant. Its empty string means the page starts
        /// with no bullet text until Activated computes a download total.
        /// </summary>
        string BULLET_TEXT = string.Empty;
        #region Constructors

        // Called when created from unmanaged code
        public WizardPagePrerequisitesController(IntPtr handle) : base(handle)
        {
            Initialize(WizardPages.Prerequisites, BULLET_TEXT, title);
        }
        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
		public WizardPagePrerequisitesController(NSCoder coder) : base(coder)
		{
			Initialize(WizardPages.Prerequisites, BULLET_TEXT, title);
		}

		// Call to load from the XIB/NIB file
		public WizardPagePrerequisitesController () : base("WizardPagePrerequisites", NSBundle.MainBundle)
		{
			Initialize(WizardPages.Prerequisites, BULLET_TEXT, title);
		}

		#endregion

		//strongly typed view accessor
		public new WizardPagePrerequisites View
		{
			get
			{
				return (WizardPagePrerequisites)base.View;
			}
		}
		
		#region Views
		[Outlet]
		AppKit.NSTextField Banner { get; set;}

		[Outlet]
		AppKit.NSView Products { get; set; }
		#endregion

		void ReleaseDesignerOutlets()
		{
			if (Banner != null)
			{
				Banner.Dispose ();
				Banner = null;
			}
			if (Products != null)
			{
				Products.Dispose ();
				Products = null;
			}
		}

        public override void AwakeFromNib()
        {
            
        }

		List<ProductInfoController> productInfoControllers;

		public override void Activated (bool returningFromErrorPage)
		{
            //disable "Goback" button 
            Owner.DisableGoBack ();
            Owner.EnableContinue();

            var state = InstallationState.Instance;
			
			//cache the new subviews
            this.productInfoControllers = new List<ProductInfoController> ();
			// Becomes true once a pending item has a non-blank license, after which the check is
			// skipped. If it stays false, the Licenses page is disabled below.
			bool dependenciesFoundWithLicense = false;
			ulong downloadSize = 0;
			foreach (var item in state.SoftwareItems) 
			{
				var si = item.Value;
				// Null entries and items that do not need installing get neither a row nor a share
				// of the download total.
				if (si == null || !si.NeedsInstall) continue;
				if (!dependenciesFoundWithLicense)
				{
					var license = (si.License ?? string.Empty).Trim();
					if (!string.IsNullOrWhiteSpace (license))
						dependenciesFoundWithLicense = true;
				}
				var productInfoController = new ProductInfoController (false, si, false) 
				{
					IconImage = si.Icon.GetNativeImage<NSImage> ("missingimage")
				};
				this.productInfoControllers.Add(productInfoController);
				downloadSize+= si.DownloadSize;
            }
			// After layout, the title takes the row count plus a plural "s" for zero or several
			// rows. For example, 1 gives "...1 component" and 3 gives "...3 components".
			ArrangeProductInfo(this.productInfoControllers, Products);

			//update page title and bullet
			this.PageTitle = string.Format(title, this.productInfoControllers.Count, 
				this.productInfoControllers.Count == 0 || this.productInfoControllers.Count > 1 ? "s" : string.Empty);
			// With a zero total the bullet text is left as it was, which on a fresh controller is
			// the empty BULLET_TEXT.
			if (downloadSize > 0)
			{
				decimal amount;
				string unit;
				// FormatAmount splits the byte total into a number and a unit name, giving "It's a
				// total of <amount> <unit> to download."
				Utilities.FormatAmount(downloadSize, out amount, out unit);
				var sb = new System.Text.StringBuilder ("It's a total of ");
				sb.Append (amount);
				sb.Append (string.Format (" {0}", unit)); 
				sb.Append (" to download.");
				this.BulletText = sb.ToString ();
            }
			
			if (!dependenciesFoundWithLicense)
				Owner.DisablePage(WizardPages.Licenses);

			//Enqueue downloads
			foreach (var item in state.SoftwareItems) 
			{
				var si = item.Value;
				// DownloadsEnqueued stops the same item from being enqueued twice when the page is
				// activated again.
				if (si == null || !si.NeedsInstall || si.DownloadsEnqueued) continue;
				si.EnqueueDownloads();
			}
			//Fire up downloads
			TasksManager.Instance.StartDownloads();
		}		
	}
}
