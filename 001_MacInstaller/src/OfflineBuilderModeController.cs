/*
 * Shows a window that builds an offline installer image: WindowDidLoad creates an
 * OfflineInstallerCreator and runs it with the command-line arguments, and the public
 * IOfflineBuilderWindow members update the window. The expected order is to set DefaultOutputPath
 * and Components, then call BackendReady, which fills the component table and enables Start.
 * OnStart then asks for a .dmg location and raises Start, and DownloadStarting,
 * SetDownloadProgress and DownloadDone follow each component. SetUIMode switches the controls
 * between the initial, downloading, creating and error layouts. UI changes go through
 * SafeAccessUI, so they run on the main thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Foundation;
using AppKit;
using Xamarin.Web.Installer;
using Xamarin.Installer.Common;

using CoreGraphics;

namespace MacInstaller {
	[Register ("OfflineBuilderModeController")]
	public class OfflineBuilderModeController : NSWindowController, IOfflineBuilderWindow {
		/// <summary>
		/// Fallback location used when the save panel or OutputPath gives a blank path;
		/// BackendReady refuses to run until it is set.
		/// </summary>
		string defaultOutputDirectory;
		string outputPath;
		/// <summary>
		/// componentsDataSource and components stay null until BackendReady, which is why the
		/// download callbacks check them before use.
		/// </summary>
		ComponentListDataSource componentsDataSource;
		List <OfflineBuilderComponent> components;
		OfflineDownloader.OfflineInstallerCreator offlineCreator;

		/// <summary>
		/// FindColumn looks the size column up by this identifier, so the nib's column must carry
		/// it.
		/// </summary>
		static readonly NSString sizeColumnName = new NSString ("Size");
		static Action dc;

		#region ctors

		public OfflineBuilderModeController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public OfflineBuilderModeController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		public OfflineBuilderModeController () : base ("OfflineBuilderMode")
		{
			Initialize ();
		}
		#endregion

		new public OfflineBuilderMode Window {
			get { return (OfflineBuilderMode)base.Window; }
		}

		public event EventHandler Start;
		public event EventHandler Cancel;

		/// <summary>
		/// The setter trims and rejects null or blank input; the getter returns an empty string
		/// rather than null when nothing was set.
		/// </summary>
		public string DefaultOutputPath {
			get {
				return defaultOutputDirectory == null ? String.Empty : defaultOutputDirectory;
			}

			set {
				string s = (value == null ? String.Empty : value).Trim ();
				if (String.IsNullOrEmpty (s))
					throw new InvalidOperationException ("Default output directory must be specified");
				defaultOutputDirectory = s;
			}
		}

		/// <summary>
		/// Assignments go through SetOutputLocation, so a blank value becomes the default path.
		/// </summary>
		public string OutputPath {
			get {
				return outputPath == null ? String.Empty : outputPath;
			}
			set {
				SetOutputLocation (value);
			}
		}

		/// <summary>
		/// Read only when BackendReady runs; assigning a new list afterwards does not change the
		/// table.
		/// </summary>
		public List <OfflineBuilderComponent> Components { get; set; }

		[Outlet]
		NSButton CancelCloseButton { get; set; }

		[Outlet]
		NSTableView ComponentList { get; set; }

		[Outlet]
		NSScrollView ComponentListScrollView { get; set; }

		[Outlet]
		NSProgressIndicator CurrentDownloadProgress { get; set; }

		[Outlet]
		NSTextField MessageLabel { get; set; }

		[Outlet]
		NSButton StartButton { get; set; }

		[Outlet]
		NSTextField StatusMessage { get; set; }

		// Shared initialization code
		void Initialize ()
		{
		}

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
			// Initial mode keeps Start disabled until BackendReady enables it.
			SetUIMode (OfflineBuilderUIMode.Initial);
		}

		public override void WindowDidLoad ()
		{
			base.WindowDidLoad ();

			offlineCreator = new OfflineDownloader.OfflineInstallerCreator ();
			offlineCreator.Run (MainClass.CommandLineArgs);
		}

		#region Button Handlers

		[Action ("OnStart:")]
		void OnStart (NSObject sender)
		{
			// With no Start subscriber the save panel is never shown.
			if (Start == null)
				return;

			// The panel is prefilled with the folder and file name of the current OutputPath.
			var savePanel = new NSSavePanel () {
				AllowedFileTypes = new string[] {"dmg"},
				AllowsOtherFileTypes = false,
				CanCreateDirectories = true,
				DirectoryUrl = NSUrl.FromFilename (Path.GetDirectoryName (OutputPath)),
				ExtensionHidden = true,
				NameFieldStringValue = Path.GetFileName (OutputPath),
				ShowsHiddenFiles = false,
			};

			string path = null;
			nint result = savePanel.RunModal ();
			// Any result other than OK, such as Cancel, leaves without raising Start. A path that
			// Utilities.IsSpecialFile reports is dropped and replaced by the default below.
			if (result == (int) NSModalResponse.OK) {
				path = savePanel.Url.Path;
				if (Utilities.IsSpecialFile (path))
					path = null;
			} else
				return;

			if (String.IsNullOrEmpty (path.SafeTrim ()))
				path = DefaultOutputPath;

			// The comparison ignores case, so "kit.DMG" is kept as is while "kit" becomes
			// "kit.dmg".
			if (String.Compare (".dmg", Path.GetExtension (path), StringComparison.OrdinalIgnoreCase) != 0)
				path += ".dmg";

			// The path is stored before Start is raised, so handlers read the final OutputPath.
			SetOutputLocation (path);
			Start (sender, EventArgs.Empty);
		}

		[Action ("OnCancelClose:")]
		void OnCancelClose (NSObject sender)
		{
			if (Cancel == null)
				return;

			Cancel (sender, EventArgs.Empty);
		}
		#endregion

		/// <summary>
		/// A blank location falls back to DefaultOutputPath, and the method throws only when both
		/// are blank. For example, "  " with a default of "out.dmg" stores "out.dmg".
		/// </summary>
		void SetOutputLocation (string location)
		{
			string path = location.SafeTrim ();
			if (String.IsNullOrEmpty (path))
				path = DefaultOutputPath;
			if (String.IsNullOrEmpty (path.SafeTrim ()))
				throw new InvalidOperationException ("Output path must not be empty");

			outputPath = path;
		}

		/// <summary>
		/// The bar shows totalPercent on the 0 to 100 scale that Downloading mode sets. Both byte
		/// counts are scaled by FormatAmount into a value and a unit, and the speed is shown with
		/// two decimals, so a speed of 1.5 appears as "1.50".
		/// </summary>
		public void SetDownloadProgress (long currentBytes, long totalBytes, double currentPercent, double totalPercent, decimal speed, string speedUnit, TimeSpan remainingTime)
		{
			SafeAccessUI (() => {
				CurrentDownloadProgress.DoubleValue = totalPercent;
			});

			decimal currentAmount;
			string currentUnit;
			Utilities.FormatAmount ((ulong) currentBytes, out currentAmount, out currentUnit);

			decimal totalAmount;
			string totalUnit;
			Utilities.FormatAmount ((ulong) totalBytes, out totalAmount, out totalUnit);

			SetProgressMessage ("{0} {1} of {2} {3} ({4:F2} {5})", currentAmount, currentUnit, totalAmount, totalUnit, speed, speedUnit);
		}

		/// <summary>
		/// Formatting happens only when args are given, so a lone message containing braces is
		/// shown literally instead of failing in String.Format.
		/// </summary>
		public void SetProgressMessage (string format, params object[] args)
		{
			var message = (args != null && args.Length > 0) ? String.Format (format, args) : format;
			SafeAccessUI (() => {
				StatusMessage.StringValue = message;
			});
		}

		public void SetUIMode (OfflineBuilderUIMode mode)
		{
			// The work is queued asynchronously, so the layout may change after this method
			// returns.
			SafeAccessUI (() => DoSetUIMode (mode));
		}

		void DoSetUIMode (OfflineBuilderUIMode mode)
		{
			switch (mode) {
				// Start stays disabled here and Cancel/Close is hidden, so nothing can be pressed
				// before BackendReady.
				case OfflineBuilderUIMode.Initial:
					CurrentDownloadProgress.Hidden = true;
					CurrentDownloadProgress.DoubleValue = 0;
					StatusMessage.StringValue = String.Empty;
					StatusMessage.Hidden = false;
					StartButton.Enabled = false;
					CancelCloseButton.Enabled = false;
					CancelCloseButton.Hidden = true;
					break;

				// A determinate 0 to 100 bar, matching the totalPercent values that
				// SetDownloadProgress writes.
				case OfflineBuilderUIMode.Downloading:
					CurrentDownloadProgress.Indeterminate = false;
					CurrentDownloadProgress.MinValue = 0;
					CurrentDownloadProgress.MaxValue = 100;
					CurrentDownloadProgress.Style = NSProgressIndicatorStyle.Bar;
					CurrentDownloadProgress.DoubleValue = 0;
					CurrentDownloadProgress.Hidden = false;
					StatusMessage.StringValue = String.Empty;
					StatusMessage.Hidden = false;
					StartButton.Enabled = false;
					StartButton.Hidden = true;
					CancelCloseButton.Enabled = true;
					CancelCloseButton.Title = "Cancel";
					CancelCloseButton.Hidden = false;
					break;

				// Creating has no percentage, so the bar animates indeterminately; Error mode
				// stops that animation.
				case OfflineBuilderUIMode.Creating:
					CurrentDownloadProgress.Indeterminate = true;
					CurrentDownloadProgress.Style = NSProgressIndicatorStyle.Bar;
					CurrentDownloadProgress.StartAnimation (this);
					CurrentDownloadProgress.Hidden = false;
					StatusMessage.StringValue = String.Empty;
					StartButton.Enabled = false;
					StartButton.Hidden = true;
					CancelCloseButton.Enabled = true;
					CancelCloseButton.Title = "Cancel";
					CancelCloseButton.Hidden = false;
					break;

				// The button is retitled Close, but a click still raises the Cancel event.
				case OfflineBuilderUIMode.Error:
					CurrentDownloadProgress.StopAnimation (this);
					CurrentDownloadProgress.Hidden = true;
					StatusMessage.Hidden = false;
					StartButton.Enabled = false;
					StartButton.Hidden = true;
					CancelCloseButton.Enabled = true;
					CancelCloseButton.Title = "Close";
					CancelCloseButton.Hidden = false;
					break;
			}
		}

		public void ShowError (string title, string format, params object[] args)
		{
			ShowError (false, title, format, args);
		}

		/// <summary>
		/// When quit is false the alert is a sheet on the window and the method returns at once;
		/// when true it runs modally and terminates the application after the user dismisses it.
		/// </summary>
		public void ShowError (bool quit, string title, string format, params object[] args)
		{
			string message = (args == null || args.Length == 0) ? format :  String.Format (format, args);
			SafeAccessUI (() => {
				var alert = new NSAlert () {
					MessageText = title,
					InformativeText = message,
					AlertStyle = NSAlertStyle.Critical,
				};

				if (!quit) {
					alert.BeginSheet (Window);
				} else {
					alert.RunModal ();
					NSApplication.SharedApplication.Terminate (this);
				}
			});
		}

		public void DownloadStarting (OfflineBuilderComponent component)
		{
			// A component not found in the list is ignored, and so is every component before
			// BackendReady sets the list; only the progress reset still happens.
			SafeAccessUI (() => {
				CurrentDownloadProgress.DoubleValue = 0;
				int currentIndex = -1;
				if (components != null)
					currentIndex = components.IndexOf (component);

				if (currentIndex < 0)
					return;

				component.Done = false;
				// Setting CurrentComponent makes that row bold when the table reloads.
				if (componentsDataSource != null)
					componentsDataSource.CurrentComponent = component;
				ComponentList.ScrollRowToVisible (currentIndex);
				ComponentList.ReloadData ();
			});
		}

		public void DownloadDone (OfflineBuilderComponent component)
		{
			SafeAccessUI (() => {
				// Clearing CurrentComponent removes the bold from the finished row on the next
				// reload.
				CurrentDownloadProgress.DoubleValue = 100;
				int currentIndex = -1;

				if (components != null)
					currentIndex = components.IndexOf (component);

				if (currentIndex < 0)
					return;

				component.Done = true;
				if (componentsDataSource != null)
					componentsDataSource.CurrentComponent = null;
				ComponentList.ScrollRowToVisible (currentIndex);
				ComponentList.ReloadData ();
			});
		}

		public void BackendReady (ulong totalDownloadSize)
		{
			// This check throws to the caller, while the rest is queued, so a missing size column
			// throws on the main thread instead.
			if (String.IsNullOrEmpty (defaultOutputDirectory))
				throw new InvalidOperationException ("Default output directory not set");

			decimal totalSize;
			string totalSizeUnit;

			Utilities.FormatAmount (totalDownloadSize, out totalSize, out totalSizeUnit);
			SafeAccessUI (() => {
				nint sizeColIndex = ComponentList.FindColumn (sizeColumnName);
				if (sizeColIndex < 0 || sizeColIndex >= ComponentList.ColumnCount)
					throw new InvalidOperationException ("Internal error: size column is gone");

				NSTableColumn column = ComponentList.TableColumns () [sizeColIndex];
				// The total is appended to the existing header text; for example, "Size" becomes
				// "Size (1.25 GB)" when FormatAmount returns 1.25 and "GB".
				column.HeaderCell.StringValue = String.Format ("{0} ({1:F2} {2})", column.HeaderCell.StringValue, totalSize, totalSizeUnit);

				// The data source keeps the same list reference that DownloadStarting and
				// DownloadDone search with IndexOf.
				components = Components;
				componentsDataSource = new ComponentListDataSource (components);
				ComponentList.DataSource = componentsDataSource;
				// BackendReady is the only place that enables Start.
				StartButton.Enabled = true;
			});
		}

		public void FlashWindow ()
		{
			SafeAccessUI (() => NSApplication.SharedApplication.RequestUserAttention (NSRequestUserAttentionType.CriticalRequest));
		}

		/// <summary>
		/// The code runs on the main thread while the caller waits, and the closure hands the
		/// result back.
		/// </summary>
		T SafeAccessUIForResult <T> (Func <T> code)
		{
			if (code == null)
				throw new ArgumentNullException ("code");

			using (ThreadWrapper.Get ()) {
				T result = default (T);
				NSRunLoop.Main.InvokeOnMainThread (() => {
					result = code ();
				});

				return result;
			}
		}

		/// <summary>
		/// By default the code is queued and the caller does not wait; pass asynch false to block
		/// until it has run.
		/// </summary>
		void SafeAccessUI (Action code, bool asynch = true)
		{
			if (code == null)
				throw new ArgumentNullException ("code");

			using (ThreadWrapper.Get ()) {
				if (asynch) {
					NSRunLoop.Main.BeginInvokeOnMainThread (() => {
						code ();
					});
				} else {
					NSRunLoop.Main.InvokeOnMainThread (() => code ());
				}
			}
		}

		void ReleaseDesignerOutlets ()
		{
			if (ComponentList != null) {
				ComponentList.Dispose ();
				ComponentList = null;
			}

			if (ComponentListScrollView != null) {
				ComponentListScrollView.Dispose ();
				ComponentListScrollView = null;
			}

			if (CurrentDownloadProgress != null) {
				CurrentDownloadProgress.Dispose ();
				CurrentDownloadProgress = null;
			}

			if (MessageLabel != null) {
				MessageLabel.Dispose ();
				MessageLabel = null;
			}

			if (StartButton != null) {
				StartButton.Dispose ();
				StartButton = null;
			}

			if (StatusMessage != null) {
				StatusMessage.Dispose ();
				StatusMessage = null;
			}

			if (CancelCloseButton != null) {
				CancelCloseButton.Dispose ();
				CancelCloseButton = null;
			}
		}

		/// <summary>
		/// Supplies the table's rows from the component list, using each column data cell's tag to
		/// choose between the name and the formatted size.
		/// </summary>
		sealed class ComponentListDataSource : NSTableViewDataSource
		{
			List <OfflineBuilderComponent> components;

			public ComponentListDataSource (List <OfflineBuilderComponent> components)
			{
				if (components == null)
					throw new ArgumentNullException ("components", "Internal error. Must not be null.");
				this.components = components;
			}

			public OfflineBuilderComponent CurrentComponent { get; set; }

			public override nint GetRowCount (NSTableView tableView)
			{
				return components == null ? 0 : components.Count;
			}

			public override NSObject GetObjectValue (NSTableView tableView, NSTableColumn tableColumn, nint row)
			{
				// The table asking for a row beyond the list means the list and the table are out
				// of step.
				if (row < 0 || row >= components.Count)
					throw new InvalidOperationException ("Corrupt data, not enough components for table view");

				NSTextFieldCell cell;
				OfflineBuilderComponent component = components [(int) row];
				bool isCurrent = CurrentComponent != null && component == CurrentComponent;
				// The tags 1 and 2 must be set on the columns' data cells in the nib; any other
				// tag throws.
				switch ((long) tableColumn.DataCell.Tag) {
					case 1: // Name
						cell = (NSTextFieldCell) tableColumn.DataCell;
						cell.ControlView.ToolTip = component == null ? String.Empty : component.Url;
						SetTextCellFont (cell, isCurrent);
						return new NSString (component == null ? "no component" : component.Name);

					case 2: // Size
						decimal size = 0;
						string unit = String.Empty;

						if (component != null)
							Utilities.FormatAmount (component.Size, out size, out unit);

						cell = (NSTextFieldCell) tableColumn.DataCell;
						cell.ControlView.ToolTip = component == null ? String.Empty : component.Url;
						SetTextCellFont (cell, isCurrent);
						return new NSString (String.Format ("{0:F1} {1}", size, unit));
				}

				throw new InvalidOperationException ("Unknown column tag");
			}

			/// <summary>
			/// A column's data cell is shared by all rows, so the font is set for every row, both
			/// to bold and back, or one bold row would leave the rest bold.
			/// </summary>
			void SetTextCellFont (NSTextFieldCell cell, bool bold)
			{
				cell.Font = NSFont.FromDescription (cell.Font.FontDescriptor, cell.Font.PointSize).SetBold (bold);
			}
		}
	}
}
