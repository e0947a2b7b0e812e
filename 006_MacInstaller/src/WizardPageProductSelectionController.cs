/*
 * Runs the page where the user picks which selectable components to install. Activated clears the
 * Products view and resets each item's selection from its defaults. It then builds a clickable
 * ProductInfoController for each item that is installed or needs installing, and lays them out
 * with enabled rows first. Every click goes through ProductSelected, which updates the selected
 * count and the Continue button, then calls UpdateInstallationState to refresh dependency-driven
 * selection on all rows. SelectNextPage refreshes the shared state once more and routes to
 * Interactions, the no-Xcode page, Summary or the base class's choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppKit;
using CoreGraphics;
using Foundation;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;

namespace MacInstaller
{
	[Register("WizardPageProductSelection")]
	public class WizardPageProductSelection : WizardPageBase
	{
		public WizardPageProductSelection (IntPtr handle) : base (handle)
		{
            Initialize();
        }

        [Export("initWithCoder:")]
        public WizardPageProductSelection(NSCoder coder)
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

    [Register("WizardPageProductSelectionController")]
    public class WizardPageProductSelectionController : WizardPageProductListController
    {
        private const string BULLET_TEXT = "";
		static readonly string title = "Which components would you like to install?"; 
        List<ProductInfoController> productInfoControllers;

        #region Constructors

        // Called when created from unmanaged code
        public WizardPageProductSelectionController (IntPtr handle) : base  (handle)
		{
			Initialize(WizardPages.ProductSelection, string.Empty, title);
		}
		
		// Called when created directly from a XIB file
		[Export("initWithCoder:")]
		public WizardPageProductSelectionController (NSCoder coder) : base  (coder)
		{
			Initialize(WizardPages.ProductSelection, string.Empty, title);
        }
        
        // Call to load from the XIB/NIB file
        public WizardPageProductSelectionController () : base("WizardPageProductSelection", NSBundle.MainBundle)
		{
			Initialize(WizardPages.ProductSelection, string.Empty, title);
		}
		#endregion

		//strongly typed view accessor
		public new WizardPageProductSelection View
		{
			get
			{
				return (WizardPageProductSelection)base.View;
			}
		}

		#region Views
		[Outlet]
		AppKit.NSView Products { get; set; }
		#endregion

		void ReleaseDesignerOutlets()
		{
			if (Products != null)
			{
				Products.Dispose ();
				Products = null;
			}
		}
			
		/// <summary>
		/// Running count of selected rows. Continue is enabled only while this is above zero.
		/// </summary>
		int selectedProducts;

		public override void Activated(bool returningFromErrorPage)
		{	
			base.Activated(returningFromErrorPage);
			Owner.DisableGoBack ();
			//cleanup existing UI elements
			selectedProducts = 0;
			//remove subviews first
			var subviews = Products.Subviews;
			if (subviews != null && subviews.Length > 0)
			{
				foreach (var v in subviews) 
				{
					if (v == null) continue;
					v.RemoveFromSuperview ();
				}
			}
			//Reload SWs
			var state = InstallationState.Instance;
			// Dynamically create controllers with icons and text and added to self.
			this.productInfoControllers = new List<ProductInfoController> ();
			foreach (var item in state.SoftwareItems) 
			{
				ISoftwareItem si = item.Value;
				if (si == null || !si.IsSelectable) continue;
				if (!(si.IsInstalled || si.NeedsInstall)) continue;
				// canToggle is true only for items that need installing and are not required
				// dependencies. These are the only items the user can toggle (Enabled).
				var canToggle = si.NeedsInstall && !si.IsRequiredDependency;
				// This reduces to SelectedByDefault && canToggle. A default item that is already
				// installed, or any required dependency, starts unselected; an item that needs
				// installing and is selected by default starts selected.
				var isSelected = (si.IsRequiredDependency || si.SelectedByDefault) ? canToggle: si.SelectedByDefault;
				si.SelectedForInstallation = isSelected;
				// NotSelected marks that the user has not chosen yet. ProductSelected later
				// replaces it with Selected or Unselected.
				si.UserSelectedForInstallation = UserSelectionState.NotSelected;
			}
			foreach (var item in state.SoftwareItems) 
			{
				ISoftwareItem si = item.Value;
				if (si == null || !si.IsSelectable) continue;
				var canToggle = si.NeedsInstall && !si.IsRequiredDependency;
				var isSelected = si.SelectedForInstallation;
				// Uses the same filter as the first loop, so every item whose selection was reset
				// gets a row.
				if (!(si.IsInstalled || si.NeedsInstall)) continue;
				var productInfoController = new ProductInfoController(true, si)
				{
					IconImage = si.Icon.GetNativeImage<NSImage>("missingimage"),
					Enabled = canToggle,
					IsSelected = isSelected
				};
				productInfoController.Clicked+= ProductSelected;
				this.productInfoControllers.Add(productInfoController);
				si.SelectedForInstallation = isSelected;
				// Counts the selected items (each of them one the user can toggle), so Continue
				// is enabled only while something is selected.
				if (isSelected)
					selectedProducts++;
			}
			// This runs after the count above. Items it marks selected are shown checked but are
			// not added to selectedProducts.
			UpdateInstallationState();
			ArrangeProductInfo(
				productInfoControllers,  
				Products, 
				(p1,p2) => {
					// Enabled rows sort before disabled ones, and ties fall back to a
					// case-insensitive ordinal compare of the row text. For example, enabled
					// "beta" precedes enabled "Gamma", and both precede a disabled "Alpha".
					if (p1.Enabled && !p2.Enabled)
						return -1;
					else if (!p1.Enabled && p2.Enabled)
						return 1;
					else
						return string.Compare(p1.Text, p2.Text, StringComparison.OrdinalIgnoreCase);
				});
			//enable continue
			if (this.selectedProducts > 0)
				Owner.EnableContinue();
		}

		private void UpdateInstallationState (
			ISoftwareItem changedSI = null,
			bool logItemState = false)
		{
			// Any row whose item is a key in the returned collection is forced selected. Every row
			// then has its display, check state and Enabled flag resynced from its item. changedSI
			// is the clicked item, or null for a full pass.
			var dependenciesToInstall = Utilities.UpdateComponentsInstallationState(changedSI);
			foreach (var productInfoController in productInfoControllers) 
			{
				if (dependenciesToInstall.ContainsKey (productInfoController.SoftwareItem))
					productInfoController.SoftwareItem.SelectedForInstallation = true;
				productInfoController.SetInfo ();
				productInfoController.IsSelected = productInfoController.SoftwareItem.SelectedForInstallation;
				productInfoController.Enabled = !productInfoController.SoftwareItem.IsRequiredDependency && productInfoController.SoftwareItem.NeedsInstall;
				// Only SelectNextPage asks for logging, so the log records the final choice once
				// when leaving the page rather than on every click.
				if (logItemState) 
				{
					var negation = productInfoController.SoftwareItem.SelectedForInstallation ? 
						string.Empty : " NOT";
					Log.Info(string.Format ("Component '{0}'{1} selected by user for installation", 
					productInfoController.SoftwareItem.Name, negation));
				}
			}
		}		

		private void ProductSelected (object sender, EventArgs e)
		{
			var productInfoController = sender as ProductInfoController;
			if (null == productInfoController) return;
			var item = productInfoController.SoftwareItem;
			if (null == item) return;
			// IsSelected is read from the row after the click, so it holds the new state. The
			// count moves by one in that direction.
			var select = productInfoController.IsSelected;
			this.selectedProducts += select ? 1 : -1;
			item.UserSelectedForInstallation = select ? UserSelectionState.Selected : UserSelectionState.Unselected;
			item.SelectedForInstallation = select;
			if (this.selectedProducts <= 0)
				Owner.DisableContinue();
			else
				Owner.EnableContinue();
			// Dependencies are recomputed last, with the clicked item as the change, so rows
			// affected by this choice refresh after the count and the Continue state are set.
			UpdateInstallationState (item);
		}
		
		public override WizardPages SelectNextPage()
		{
			var nextPage = WizardPages.Unknown;
			// The logged resync runs before the shared state refresh. The refresh yields the
			// NumberOfInstallations and UserInteractionNeeded values that decide the route.
			UpdateInstallationState(null, true);
			Utilities.UpdateInstallationStateAndInteractions();
#region Software could need both user interactions and install, this this is not mandatory, leaving this code here
			var state = InstallationState.Instance;
			var numberOfInstallations = state.NumberOfInstallations;
			// Example: two installations that need user interaction enable and go to Interactions.
			// Otherwise Interactions is disabled; zero installations go to the no-Xcode page when
			// Xcode is missing, else to Summary. Any other count takes the base class's next page.
			if (numberOfInstallations > 0 && state.UserInteractionNeeded)
			{
				Owner.EnablePage(WizardPages.Interactions);
				nextPage= WizardPages.Interactions;
			}
			else
			{
				Owner.DisablePage(WizardPages.Interactions);
				if (0 == numberOfInstallations)
			  	  nextPage = state.XCodeIsMissing ? WizardPages.PrerequisitesNoXCode : WizardPages.Summary;
				else nextPage = base.SelectNextPage ();
			}
#endregion
			return nextPage;
		}
	}
}
