/*
 * Shows one row for each component license that still needs review, plus a single checkbox that
 * accepts them all, and enables Continue only when acceptance allows it. Activated filters the
 * installation's license items, builds an ItemLicenseController for each item and stacks their
 * views from the top in a scrollable container. When no item qualifies, it moves straight to the
 * next page. A row's ShowLicense event opens a shared license window, and clicking the checkbox
 * copies its state onto every listed item before Continue is re-evaluated.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using AppKit;
using Foundation;

using CoreGraphics;

using MacInstaller.UI.Wizard;

using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;

namespace MacInstaller {
	[Register ("WizardPageLicenseController")]
	public class WizardPageLicenseController : WizardPageBaseController
	{
		const string BULLET_TEXT = "Some components have their own license.\nPlease review and accept them before continuing.";
		static readonly string title = "Licenses for Components";
		
		/// <summary>
		/// Filtered on each activation; the checkbox handler and ShowLicense do nothing while it is
		/// null.
		/// </summary>
		List <ISoftwareItem> licenseItems;
		List <ItemLicenseController> licenseControllers;
		/// <summary>
		/// Shared by all rows and recreated only when it or its window is gone.
		/// </summary>
		LicenseWindowController licenseWindow;
		
		#region Constructors

		// Called when created from unmanaged code
		public WizardPageLicenseController (IntPtr handle) : base (handle)
		{
			Initialize (WizardPages.Licenses, BULLET_TEXT, title);
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public WizardPageLicenseController (NSCoder coder) : base (coder)
		{
			Initialize (WizardPages.Licenses, BULLET_TEXT, title);
		}
		
		// Call to load from the XIB/NIB file
		public WizardPageLicenseController () : base ("WizardPageLicense", NSBundle.MainBundle)
		{
			Initialize (WizardPages.Licenses, BULLET_TEXT, title);
		}
		#endregion

		[Outlet]
		AppKit.NSButton AcceptLicense { get; set; }

		[Outlet]
		AppKit.NSView Licenses { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (AcceptLicense != null) {
				AcceptLicense.Dispose ();
				AcceptLicense = null;
			}

			if (Licenses != null) {
				Licenses.Dispose ();
				Licenses = null;
			}
		}

		//strongly typed view accessor
		public new WizardPageLicense View {
			get {
				return (WizardPageLicense)base.View;
			}
		}

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();

			// Center the accept checkbox horizontally in its parent view
			AcceptLicense.Frame = new CGRect ((View.Frame.Width - AcceptLicense.Frame.Width) / 2, AcceptLicense.Frame.Y,
				AcceptLicense.Frame.Width, AcceptLicense.Frame.Height);
		}

		void ShowLicense (ShowLicenseEventArgs args)
		{
			if (licenseItems == null)
				return;
			
			ISoftwareItem si = args.SoftwareItem;
			if (si == null)
				return;

			// AppKit windows must be used on the main thread, so the window work is marshalled
			// there.
			NSApplication.SharedApplication.InvokeOnMainThread (() => {
				if (licenseWindow == null || licenseWindow.Window == null)
					licenseWindow = new LicenseWindowController (si.Name, si.License, si.LicenseIsRtf);
				else
					licenseWindow.SetLicense (si.Name, si.License, si.LicenseIsRtf);
		
				licenseWindow.ShowWindow (this);
			});
		}

		[Action ("OnAcceptLicenseClicked:")]
		void OnAcceptLicenseClicked (NSButton sender)
		{
			if (licenseItems != null) {
				// One checkbox covers every listed item, so unchecking it also revokes acceptance
				// for all of them.
				bool accept = AcceptLicense.State == NSCellStateValue.On;

				foreach (ISoftwareItem si in licenseItems)
					si.LicenseAccepted = accept;
			}

			UpdateButtonsState (licenseItems);
		}

		public override void Activated (bool returningFromErrorPage)
		{
			licenseItems = InstallationState.Instance.LicenseItems;
			// Continue is first evaluated on the unfiltered list from the installation state, and
			// again after the rows are built.
			UpdateButtonsState (licenseItems);
			if(licenseItems != null)
				licenseItems = licenseItems.Where(li => li != null && !li.LicenseShown && li.NeedsInstall && !String.IsNullOrEmpty(li.License)).ToList();

			// When nothing is left to review, the page passes itself by.
			if (licenseItems == null || licenseItems.Count == 0) {
				Owner.ActivateNextPage ();
				return;
			}

			// The widest row, capped later at the container's width, fixes one left edge shared by
			// all rows.
			nfloat maxLicenseWidth = 0;
			licenseControllers = new List <ItemLicenseController> ();
			foreach (ISoftwareItem item in licenseItems) {
				if (item == null)
					continue;

				ItemLicenseController licenseController = new ItemLicenseController (item);
				licenseController.ShowLicense += (object sender, ShowLicenseEventArgs e) => {
					ShowLicense (e);
				};

				if (licenseController.View.Frame.Width > maxLicenseWidth)
					maxLicenseWidth = licenseController.View.Frame.Width;
				licenseControllers.Add (licenseController);
			}

			ScrollableCustomViewContainerController container = new ScrollableCustomViewContainerController ();
			container.View.Frame = new CGRect(0,0, Licenses.Frame.Width, Licenses.Frame.Height);
			// The container of an earlier activation goes, so the list is shown once.
			foreach (var v in Licenses.Subviews)
				v.RemoveFromSuperview ();
			Licenses.AddSubview (container.View);

			if (maxLicenseWidth > container.ContainerFrame.Width)
				maxLicenseWidth = container.ContainerFrame.Width;

			// Example: a container 500 wide and a widest row of 400 place every row at x = 50.
			nfloat licenseX = (container.ContainerFrame.Width - maxLicenseWidth) / 2;
			nfloat spacing = 5;
			// Starting from the container's full height, each row sits just below the running y,
			// which then drops by the row's height plus 5. Example: with height 300 and rows 40
			// high, the rows get y = 260, then 215.
			nfloat licenseY = container.ContainerFrame.Height;
			foreach (ItemLicenseController licenseController in licenseControllers) {
				licenseController.View.Frame = new CGRect (licenseX, licenseY - licenseController.View.Frame.Height, licenseController.View.Frame.Width, licenseController.View.Frame.Height);
				container.AddChildView (licenseController.View, false);
				licenseY -= licenseController.View.Frame.Height + spacing;
			}

			container.AdjustSize ();

			UpdateButtonsState (licenseItems);
		}

		/// <summary>
		/// Enables Continue when no item still awaits acceptance of a non-blank license, or when
		/// the list holds exactly one item and the checkbox is on; otherwise disables it. A null
		/// list falls back to the installation's full license list. Example: two items, one already
		/// accepted and one whose license is only whitespace, enable Continue whatever the checkbox
		/// state.
		/// </summary>
		void UpdateButtonsState (List <ISoftwareItem> items = null)
		{
			if (items == null)
				items = InstallationState.Instance.LicenseItems;

			bool accepted = AcceptLicense.State == NSCellStateValue.On;
			int nItems = items == null ? 0 : items.Count;

			bool hasOnlyInvalidLicenses = true;
			if (items != null) {
				foreach (ISoftwareItem si in items) {
					if (si == null || si.LicenseAccepted)
						continue;

					string license = (si.License ?? String.Empty).Trim ();
					if (String.IsNullOrWhiteSpace (license))
						continue;

					hasOnlyInvalidLicenses = false;
					break;
				}
			}

			if (hasOnlyInvalidLicenses || (nItems == 1 && accepted))
				Owner.EnableContinue ();
			else
				Owner.DisableContinue ();
		}

		/// <summary>
		/// Table data source that serves one string per license name; row indexes outside the list
		/// get the fixed placeholder string.
		/// </summary>
		class LicenseDataSource : NSTableViewDataSource
		{
			static readonly NSString invalidData = new NSString ("Invalid data");
			readonly List <string> names;

			public LicenseDataSource (List <string> licenseNames)
			{
				if (licenseNames == null)
					throw new ArgumentNullException ("licenseNames");

				this.names = licenseNames;
			}

			public override nint GetRowCount (NSTableView tableView)
			{
				return names.Count;
			}

			public override NSObject GetObjectValue (NSTableView tableView, NSTableColumn tableColumn, nint row)
			{
				if (row < 0 || row >= names.Count)
					return invalidData;

				return new NSString (names [(int) row]);
			}
		}
	}
}
