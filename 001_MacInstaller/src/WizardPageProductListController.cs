/*
 * Lays out product entry views in two columns inside a parent view, for wizard pages that subclass
 * this controller. ArrangeProductInfo sorts the list by Text, ignoring case, unless a comparison
 * is given. It sizes each column to its widest entry, capped at half the parent, then adds the
 * views as subviews from the top down, two per row.
 */
using System;
using System.Collections.Generic;
using Foundation;
using AppKit;
using CoreGraphics;

namespace MacInstaller
{
	public abstract class WizardPageProductListController : WizardPageBaseController
	{
		public WizardPageProductListController (IntPtr handle)
			: base (handle)
		{
		}
		
		// Called when created from unmanaged code
		[Export("initWithCoder:")]
		public WizardPageProductListController (NSCoder coder)
			: base (coder)
		{
		}
		
		// Called when created directly from a XIB file
		public WizardPageProductListController (string nibName, NSBundle bundle)
			: base (nibName, bundle)
		{
		}

		static Comparison<ProductInfoController> s_defaultProductListComparison = null;

		/// <summary>
		/// Simple routine for arranging a list of ProductInfoControllers within a target AppKit.NSView.
		/// </summary>
		protected void ArrangeProductInfo(List<ProductInfoController> productInfoControllers, 
		                                NSView parent,
		                                Comparison<ProductInfoController> comparison = null)
		{
			if (productInfoControllers == null) {
				throw new ArgumentNullException("productInfoControllers");
			}

			// An empty list returns here, before parent is checked, so a null parent is then not
			// an error.
			if (productInfoControllers.Count == 0) {
				return;
			}
		
			if (parent == null) {
				throw new ArgumentNullException("parent");
			}

			nfloat y = parent.Frame.Height;
			// List.Sort reorders the caller's list in place, so the caller's list keeps the layout
			// order afterwards.
			if (comparison == null) {
				productInfoControllers.Sort((p1, p2) => {
					return string.Compare(p1.Text, p2.Text, StringComparison.OrdinalIgnoreCase);
				});	
			} else {
				productInfoControllers.Sort(comparison);
			}

			// NOTE: Even index cells are left justified, odd index are right justified.
			// NOTE: We have to make sure that the most right justified cell does not bump into
			// the most left justified. 

			// See what we have on the left and the right.
			nfloat lhs = (nfloat)0.0;
			nfloat rhs = (nfloat)0.0;
			for (int i = 0; i < productInfoControllers.Count; i++) {
				ProductInfoController pc = productInfoControllers[i];
				nfloat w = pc.View.Frame.Width;
				if (i % 2 == 0) {
					lhs = (nfloat)Math.Max((double)lhs, (double)w);
				} else {
					rhs = (nfloat)Math.Max((double)rhs, (double)w);
				}
			}

			// What we have here are maximum widths, figure out where the joins of LHS and RHS will
			// be and move them if bump into each other.
			nfloat sep = (nfloat)5.0;
			// Each column is capped at half the parent width less the gap; for example, a parent
			// 405 wide gives 200.
			nfloat half = (parent.Frame.Width - sep) / 2.0f;
			lhs = (nfloat)Math.Min((double)half, (double)lhs);
			rhs = (nfloat)Math.Min((double)half, (double)rhs);

			// See how much spare space we have on the left and the right and put half into the middle.
			nfloat spareWidth = (parent.Frame.Width - lhs - rhs - sep) / 2.0f;
			nfloat leftShift = lhs + spareWidth + sep;

			for (int i = 0; i < productInfoControllers.Count; i++) {
				bool isLeft = (i % 2 == 0);
				ProductInfoController pc = productInfoControllers[i];
				nfloat x = isLeft ? spareWidth : leftShift;
				nfloat w = isLeft ? lhs : rhs;
				pc.View.Frame = new CGRect(
					x,
					y - pc.View.Frame.Height, 
		        	w, 
		         	pc.View.Frame.Height);
		        parent.AddSubview(pc.View);
				// y drops only after a right-hand cell, so each pair shares a row, and the row is
				// lowered by the right cell's height.
				if (i % 2 != 0) {
					y -= pc.View.Frame.Height;
				}
			}	
		}				
	}
}
