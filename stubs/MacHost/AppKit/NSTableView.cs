// Stand-in for the macOS host framework (headless, renders nothing).
// Tables: rows come from the data source; the selection is kept and reported to the delegate.
using System;
using System.Collections.Generic;
using CoreGraphics;
using Foundation;

namespace AppKit
{
	public class NSTableViewDataSource : NSObject
	{
		public virtual nint GetRowCount (NSTableView tableView) => 0;

		public virtual NSObject GetObjectValue (NSTableView tableView, NSTableColumn tableColumn, nint row) => null;
	}

	public class NSTableViewDelegate : NSObject
	{
		public virtual void SelectionDidChange (NSNotification notification)
		{
		}
	}

	public class NSTableColumn : NSObject
	{
		public NSTableColumn () { }
		public NSTableColumn (string identifier) { Identifier = identifier; }

		public string Identifier { get; set; }
		public nfloat Width { get; set; }
		public NSTableHeaderCell HeaderCell { get; } = new NSTableHeaderCell ();
		public NSCell DataCell { get; set; } = new NSTextFieldCell ();
	}

	public class NSTableView : NSControl
	{
		readonly List<NSTableColumn> columns = new List<NSTableColumn> ();
		nint selectedRow = -1;

		public NSTableView () { AddColumn (new NSTableColumn ("0")); }
		public NSTableView (CGRect frameRect) : base (frameRect) { AddColumn (new NSTableColumn ("0")); }
		public NSTableView (IntPtr handle) : base (handle) { AddColumn (new NSTableColumn ("0")); }
		public NSTableView (NSCoder coder) : base (coder) { AddColumn (new NSTableColumn ("0")); }

		public NSTableViewDataSource DataSource { get; set; }
		public NSTableViewDelegate Delegate { get; set; }

		public nint SelectedRow => selectedRow;

		/// <summary>The row last clicked (set by the console's 'press' on a table).</summary>
		public nint ClickedRow { get; internal set; } = -1;

		internal nint RowCount => DataSource == null ? 0 : DataSource.GetRowCount (this);

		public event EventHandler SelectionDidChange;

		public NSTableColumn[] TableColumns () => columns.ToArray ();

		public nint ColumnCount => columns.Count;

		public nint SelectedRowCount => selectedRow >= 0 ? 1 : 0;

		/// <summary>A column is drawn by its data cell, whose control view is then the table.</summary>
		public void AddColumn (NSTableColumn tableColumn)
		{
			columns.Add (tableColumn);
			tableColumn.DataCell.ControlView = this;
		}

		public void RemoveColumn (NSTableColumn tableColumn) => columns.Remove (tableColumn);

		public nint FindColumn (NSString identifier) => columns.FindIndex (c => c.Identifier == (string) identifier);

		public void ScrollRowToVisible (nint row) { }

		public void ReloadData ()
		{
			if (selectedRow >= RowCount)
				selectedRow = -1;
		}

		public void SelectRow (nint row, bool byExtendingSelection)
		{
			if (row == selectedRow)
				return;
			selectedRow = row;
			var notification = new NSNotification ("NSTableViewSelectionDidChangeNotification", this);
			Delegate?.SelectionDidChange (notification);
			SelectionDidChange?.Invoke (this, EventArgs.Empty);
		}

		/// <summary>The text of a cell, as the data source gives it.</summary>
		internal string CellText (nint row, NSTableColumn column)
		{
			var value = DataSource?.GetObjectValue (this, column, row);
			return value?.ToString () ?? "";
		}


	}
}
