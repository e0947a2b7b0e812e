/*
 * Builds the prerequisites page. On activation it walks the shared software items, creates one
 * product row per item that needs installing, lays the rows out in the Products view and puts
 * their count in the page title. It sums their download sizes into a sentence and disables the
 * licences page when none carries licence text. It then enqueues downloads for each pending item
 * not yet enqueued and asks the tasks manager to start them. Going back is disabled and Continue
 * enabled as soon as the page appears.
 */
using System;
using System.Collections.Generic;

using Foundation;
using AppKit;

using Xamarin.Web.Installer;

namespace MacInstaller
{
	[Register ("WizardPagePrerequisitesController")]
	public class WizardPagePrerequisitesController : WizardPageProductListController
	{
		/// <summary>
		/// Format string filled in Activated with the item count and a plural suffix.
		/// </summary>
		private static readonly string title = "We’ll install the following {0} component{1}";
		private List<ProductInfoController> productInfoControllers;
		/// <summary>
		/// The constructors pass this while it is still empty; Activated replaces BulletText with a
		/// download-size sentence when there is something to download.
		/// </summary>
		private string BULLET_TEXT = String.Empty;

		public WizardPagePrerequisitesController (IntPtr handle)
			: base (handle)
		{
			Initialize (WizardPages.Prerequisites, BULLET_TEXT, title);
		}

		[Export ("initWithCoder:")]
		public WizardPagePrerequisitesController (NSCoder coder)
			: base (coder)
		{
			Initialize (WizardPages.Prerequisites, BULLET_TEXT, title);
		}

		public WizardPagePrerequisitesController ()
			: base ("WizardPagePrerequisites", NSBundle.MainBundle)
		{
			Initialize (WizardPages.Prerequisites, BULLET_TEXT, title);
		}
		#region Outlets

		[Outlet]
		private NSTextField Banner { get; set; }

		[Outlet]
		private NSView Products { get; set; }

		#endregion

		#region Designer Outlets

		private void ReleaseDesignerOutlets ()
		{
			if (Banner != null) {
				Banner.Dispose ();
				Banner = null;
			}

			if (Products != null) {
				Products.Dispose ();
				Products = null;
			}
		}

		#endregion

		#region NSView Strongly typed Properties

		public WizardPagePrerequisites View {
			get {
				return (WizardPagePrerequisites)base.View;
			}
		}

		#endregion

		#region NSObject overrides 

		/// <summary>
		/// Empty override, so the base AwakeFromNib is not called for this page.
		/// </summary>
		public override void AwakeFromNib ()
		{
		}

		#endregion

		#region Overriding ViewController Methods

		public override void Activated (bool returningFromErrorPage)
		{
			Owner.DisableGoBack ();
			Owner.EnableContinue ();

			InstallationState state = InstallationState.Instance;

			nfloat bottomMargin; //1st time Products frame is used to calculate layout. It's empty. So the height is ok.
			nfloat productInfoHeight = 0;

			bottomMargin = Products.Frame.Height; // As soon as we give Products subviews, the height changes.

			// A repeat activation first takes the rows of the last one out of Products.
			if (productInfoControllers != null) {
				foreach (var old in productInfoControllers)
					old.View.RemoveFromSuperview ();
			}
			productInfoControllers = new List<ProductInfoController> ();
			bool anyLicensePresent = false;
			ulong downloadLength = 0;
			foreach (var kvp in state.SoftwareItems) {
				var item = kvp.Value;
				if (item == null || !item.NeedsInstall)
					continue;

				// Once one item has non-blank licence text the flag stays true and later items are
				// not checked.
				if (!anyLicensePresent) {
					var licenseText = (item.License ?? String.Empty).Trim ();
					if (!String.IsNullOrWhiteSpace (licenseText)) {
						anyLicensePresent = true;
					}
				}

				// Icon for the product (software item)
				var productInfoController = new ProductInfoController (false, item.Name, item.VersionFull, false) {
					
					IconImage = item.Icon.GetNativeImage<NSImage> ("missingimage")
				};

				// Save controller instance for reference later
				productInfoControllers.Add (productInfoController);
				downloadLength += item.DownloadSize;
			}

			ArrangeProductInfo (productInfoControllers, Products, null);

			// Update title
			PageTitle = string.Format (title,
			                           productInfoControllers.Count,
			                           (productInfoControllers.Count == 0 || productInfoControllers.Count > 1) ? "s" : string.Empty);
			
			// Update text
			if (downloadLength > 0) {
				decimal amount;
				string unit;
				// FormatAmount splits the summed size into a number and a unit, which are then
				// joined into the sentence.
				Utilities.FormatAmount (downloadLength, out amount, out unit);
				var sb = new System.Text.StringBuilder ("It's a total of ");
				sb.Append (amount);
				sb.Append (String.Format (" {0}", unit));
				sb.Append (" to download.");
				BulletText = sb.ToString ();
			}
			
			// Disable licenses page if no licenses
			if (!anyLicensePresent) {
				// Only disables; when licence text exists the page keeps whatever state earlier
				// pages gave it.
				Owner.DisablePage (WizardPages.Licenses);
			}

			// Queue downloads for software items
			foreach (var kvp in state.SoftwareItems) {
				var item = kvp.Value;
				// The DownloadsEnqueued check keeps a repeat activation from queueing an item's
				// downloads twice.
				if (item == null || item.NeedsInstall == false || item.DownloadsEnqueued)
					continue;
				item.EnqueueDownloads ();
			}

			// Everything is ready, start downloads
			TasksManager.Instance.StartDownloads ();
		}

		#endregion
	}
}
