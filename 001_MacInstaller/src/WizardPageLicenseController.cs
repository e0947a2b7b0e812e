/*
 * Drives the licences page. On activation it takes the licence items from the shared
 * InstallationState and keeps those still needing install whose licence has not been shown. It
 * lists their names in a table through LicenseDataSource. A licence opens in a separate window on
 * a row double-click or with the view button, and one accept checkbox sets LicenseAccepted on
 * every listed item at once. UpdateButtonsState recomputes the Continue and view-button states,
 * and the page skips itself when nothing is left to show.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Foundation;
using AppKit;

using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;

namespace MacInstaller
{
	[Register ("WizardPageLicenseController")]
	public class WizardPageLicenseController : WizardPageBaseController
	{
		const string BULLET_TEXT = "Licenses";
		private static readonly string title = "Software License Agreements";

		/// <summary>
		/// Filtered list set in Activated; a table row index is a position in this list.
		/// </summary>
		List<ISoftwareItem> licenseItems;
		/// <summary>
		/// Reused while its window still exists, so viewing another licence replaces the text
		/// instead of opening a second window.
		/// </summary>
		LicenseWindowController licenseWindow;
		
		public WizardPageLicenseController (IntPtr handle) : base (handle)
		{
			Initialize (WizardPages.Licenses, BULLET_TEXT, title);
		}
		
		[Export ("initWithCoder:")]
		public WizardPageLicenseController (NSCoder coder) : base (coder)
		{
			Initialize (WizardPages.Licenses, BULLET_TEXT, title);
		}
		
		public WizardPageLicenseController () : base ("WizardPageLicense", NSBundle.MainBundle)
		{
			Initialize (WizardPages.Licenses, BULLET_TEXT, title);
		}
		
		#region Outlets
		
		[Outlet]
		private NSButton AcceptLicense { get; set; }
		
		[Outlet]
		private NSTableView Licenses { get; set; }
		
		[Outlet]
		private NSButton ViewSelectedButton { get; set; }
		
		#endregion
		
		#region Designer Outlets
		
		private void ReleaseDesignerOutlets ()
		{
			if (AcceptLicense != null) {
				AcceptLicense.Dispose ();
				AcceptLicense = null;
			}

			if (Licenses != null) {
				Licenses.Dispose ();
				Licenses = null;
			}

			if (ViewSelectedButton != null) {
				ViewSelectedButton.Dispose ();
				ViewSelectedButton = null;
			}
		}
		
		#endregion
		
		#region Overriden methods
		
		public WizardPageLicense View {
			get {
				return (WizardPageLicense)base.View;
			}
		}

		#endregion

		#region Overriden Events

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();

			// Handlers are attached here because the outlets are connected only once the nib has
			// loaded.
			ViewSelectedButton.Activated += (object sender, EventArgs e) => {
				ShowLicense (Licenses.SelectedRow);
			};
			Licenses.SelectionDidChange += (object sender, EventArgs e) => {
				UpdateButtonsState (licenseItems);
			};
		}

		[Action ("RowDoubleClicked:")]
		private void RowDoubleClicked(NSTableView sender)
		{
			// ClickedRow is -1 when the double-click is outside any row; ShowLicense ignores it.
			ShowLicense(sender.ClickedRow);
		}
		
		/// <summary>
		/// Ignores indexes outside the filtered list, such as -1 from SelectedRow when no row is
		/// selected.
		/// </summary>
		void ShowLicense(nint index)
		{
			if (licenseItems == null)
				return;
			if (index < 0 || index >= licenseItems.Count)
				return;
			
			var item = licenseItems[(int)index];
			if (item == null)
				return;
			
			// always show on main thread
			NSApplication.SharedApplication.InvokeOnMainThread(() =>
			{
				if (licenseWindow == null || licenseWindow.Window == null)
				{
					licenseWindow = new LicenseWindowController(item.Name, item.License, item.LicenseIsRtf);
				}
				else
				{
					licenseWindow.SetLicense(item.Name, item.License, item.LicenseIsRtf);
				}
				licenseWindow.ShowWindow(this);
			});
		}

		[Action ("OnAcceptLicenseClicked:")]
		void OnAcceptLicenseClicked (NSButton sender)
		{
			if (licenseItems != null) {
				// One checkbox covers every listed item, so unchecking it withdraws acceptance
				// from all of them.
				bool accept = AcceptLicense.State == NSCellStateValue.On;
				foreach (var item in licenseItems) {
					item.LicenseAccepted = accept;
				}
			}
			UpdateButtonsState (licenseItems);
		}

		public override void Activated (bool returningFromErrorPage)
		{
			licenseItems = InstallationState.Instance.LicenseItems;
			UpdateButtonsState (licenseItems);

			// Filter the license items to the ones which state license was not shown
			if (licenseItems != null) {
				// Drops null entries, items whose licence was already shown and items no longer
				// needing install.
				licenseItems = licenseItems
					.Where (li => li != null && !li.LicenseShown && li.NeedsInstall)
						.ToList ();
			}
			if (licenseItems == null || licenseItems.Count == 0) {
				// Nothing to show, skip this
				Owner.ActivateNextPage ();
				return;
			}

			var names = licenseItems.Select (li => li.Name).ToList ();
			LicenseDataSource dataSource = new LicenseDataSource (names);
			Licenses.DataSource = dataSource;
			UpdateButtonsState (licenseItems);
		}

		#endregion

		#region Private methods


		/// <summary>
		/// Continue is enabled when no item is both unaccepted and carrying non-blank licence text,
		/// or when the list holds exactly one item and the checkbox is on. Null items and blank
		/// licences never block. Example: two items, one with unaccepted licence text: count is 2,
		/// so Continue stays disabled until that item is accepted.
		/// </summary>
		void UpdateButtonsState (List<ISoftwareItem> items = null)
		{
			if (items == null) {
				items = InstallationState.Instance.LicenseItems;
			}

			bool accept = AcceptLicense.State == NSCellStateValue.On;
			int count = items == null ? 0 : items.Count;
			bool allLicensesAccepted = true;
			if (items != null) {
				foreach (var item in items) {
					if (item == null || item.LicenseAccepted)
						continue;
					var licenseText = (item.License ?? String.Empty).Trim ();
					if (String.IsNullOrWhiteSpace (licenseText))
						continue;
					allLicensesAccepted = false;
					break;
				}
			}

			ViewSelectedButton.Enabled = Licenses.SelectedRowCount > 0;
			if (allLicensesAccepted || (count == 1 && accept)) {
				Owner.EnableContinue ();
			} else {
				Owner.DisableContinue ();
			}
		}

		#endregion
	}
}
