/*
 * Shared layout for wizard pages that show software items as rows of ProductInfoController views.
 * ArrangeProductInfo splits the controllers into items flagged IsXamarin and all others, then
 * sorts each group by UIOrder or by a supplied comparison. It hands each group to LayoutProducts,
 * which places views in two columns downward from the top of the parent. A shared x/y cursor
 * carries the position from one group to the next. When both groups exist, the second starts
 * hidden behind a checkbox and a "Dependencies (n)" label that toggle it.
 */
using Foundation;
using System;
using Xamarin.Web.Installer;
using AppKit;
using System.Collections.Generic;
using System.Linq;
using CoreGraphics;

namespace MacInstaller
{
	public abstract class WizardPageProductListController : WizardPageBaseController
	{
		#region Constructors

		// Called when created from unmanaged code
		public WizardPageProductListController (IntPtr handle) : base  (handle)
		{
		}
		
		// Called when created directly from a XIB file
		[Export("initWithCoder:")]
		public WizardPageProductListController (NSCoder coder) : base  (coder)
		{
		}
		
		// Call to load from the XIB/NIB file
		public WizardPageProductListController (string nibName, NSBundle bundle) 
			: base  (nibName, bundle)
		{
		}
		
		#endregion

		protected void ArrangeProductInfo(
			List<ProductInfoController> productInfoControllers,
			NSView parent,
			Comparison<ProductInfoController> comparison = null)
		{
			if (productInfoControllers == null)
				throw new ArgumentNullException ("productInfoControllers");
			// An empty list returns before the parent is checked, so a null parent is accepted
			// when there is nothing to lay out.
			if (productInfoControllers.Count == 0)
				return;
			if (parent == null)
				throw new ArgumentNullException ("parent");
			//arrange the icons
			var orderedList = productInfoControllers
				.Where(controller => controller != null ? controller.SoftwareItem.IsXamarin : false)
				.ToList();
			var thirdPartyStuff = productInfoControllers
				.Where(controller => controller != null ? !controller.SoftwareItem.IsXamarin : false)
				.ToList();
			if (null == comparison)
			{
				if (orderedList != null)
					orderedList.Sort((p1, p2) => p1.SoftwareItem.UIOrder - p2.SoftwareItem.UIOrder);
				if (thirdPartyStuff != null)
					thirdPartyStuff.Sort((p1, p2) => p1.SoftwareItem.UIOrder - p2.SoftwareItem.UIOrder);
			}
			else
			{
				if (orderedList != null)
					orderedList.Sort (comparison);
				if (thirdPartyStuff != null)
					thirdPartyStuff.Sort (comparison);
			}
			// The cursor starts at the parent's full height with x at zero. An x of zero tells
			// LayoutProducts to center its columns.
			nfloat y = parent.Frame.Height;
			nfloat x = 0;
			var hasOrderedStuff = false;
			if (orderedList != null && orderedList.Count > 0) 
			{
				LayoutProducts (orderedList, parent,ref x, ref y);
				hasOrderedStuff = true;
			}
			if (thirdPartyStuff != null && thirdPartyStuff.Count > 0) 
			{
				if (hasOrderedStuff) 
				{
					// The second group is shown only while the checkbox is on. The checkbox's
					// State starts Off, matching the hidden rows.
					SetVisibility (thirdPartyStuff, false);
					NSButton discovery = new NSButton () 
					{
						BezelStyle = NSBezelStyle.ShadowlessSquare,
						State = NSCellStateValue.Off,
						Title = string.Empty,
					};
					discovery.SetButtonType (NSButtonType.Switch);
					discovery.SizeToFit ();
					// The checkbox is placed at the cursor position LayoutProducts left after the
					// first group. The label then follows 4 points to its right.
					discovery.Frame = new CGRect (x, y, discovery.Frame.Width, discovery.Frame.Height);
					discovery.Activated += (sender, e) => 
					{
						NSButton button = sender as NSButton;
						SetVisibility (thirdPartyStuff, button.State != NSCellStateValue.Off);
					};
					parent.AddSubview (discovery);
					var title = new NSTextField { 
						StringValue = string.Format ("Dependencies ({0})", thirdPartyStuff.Count),
						Editable = false,
						Bezeled = false,
						Font = thirdPartyStuff.First (controller => controller != null).Font,
					};
					title.SizeToFit ();
					title.Frame = new CGRect (discovery.Frame.GetMaxX () + 4, discovery.Frame.Y, title.Frame.Width, title.Frame.Height);
					parent.AddSubview (title);
					// Passing the label's x makes the second group's first column line up with the
					// label instead of being centered.
					x = title.Frame.X;
				}
				LayoutProducts (thirdPartyStuff, parent, ref x, ref y);
			}
		}

		private void SetVisibility (List<ProductInfoController> controllers, bool shown)
		{
			foreach (var controller in controllers) 
			{
				controller.View.Hidden = !shown;
			}
		}

		private void LayoutProducts (List<ProductInfoController> controllers, NSView parent, ref nfloat startX,ref nfloat startY)
		{
			// col0 collects the width of the widest even-index view and col1 the widest odd-index
			// view. Each is then capped at half the parent width less the padding.
			nfloat col0 = 0;
			nfloat col1 = 0;
			//figure the size of the column
			ProductInfoController productInfoController;
			for (int i = 0; i < controllers.Count; i++) 
			{
				productInfoController = controllers[i];
				nfloat span = productInfoController.View.Frame.Width;
				if (i % 2 == 0)
					col0 = (nfloat)Math.Max (col0, span);
				else
					col1 = (nfloat)Math.Max (col1, span);
			}
			nfloat padding = 5;
			nfloat half = (parent.Frame.Width - padding) / 2;
			col0 = (nfloat)Math.Min (half, col0);
			col1 = (nfloat)Math.Min (half, col1);
			// Example: with parent width 405, col0 150 and col1 100, half is 200. Then x0 = (405 -
			// 250 + 5) / 2 = 80 and x1 = 150 + 80 + 5 = 235.
			nfloat x0 = (startX == 0) ? ((parent.Frame.Width - col0 - col1 + padding) / 2) : startX;
			nfloat x1 = col0 + x0 + padding;
			for (int i = 0; i < controllers.Count; i++) 
			{
				bool even = (i % 2 == 0);
			 	productInfoController = controllers[i];
				nfloat x = (even) ? x0 : x1;
				nfloat w = (even) ? col0 : col1;
				productInfoController.View.Frame = new CGRect (
					x, startY - productInfoController.View.Frame.Height, 
	                w, productInfoController.View.Frame.Height);
				parent.AddSubview (productInfoController.View);
				// Only an odd-index view moves the cursor down, so views 0 and 1 share a row, 2
				// and 3 the next, and so on.
				if (!even)
					startY -= productInfoController.View.Frame.Height;
			}
			// Reading the last view needs a non-empty list, which both callers guarantee. The
			// cursor then drops one more row of that view's height, plus a second row for an odd
			// count because its last view never moved the cursor. With three 40-point views
			// starting at y 200, the cursor ends at 80, one empty row below the last view.
			nfloat lastHeight = controllers [controllers.Count - 1].View.Frame.Height;
			startY -= lastHeight;
			if (controllers.Count % 2 != 0)
				startY -= lastHeight;
			startX = x0;
		}
	}
}
