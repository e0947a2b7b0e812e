// Stand-in for the macOS host framework (headless, renders nothing).
// Cells and controls. Each control keeps its text, state and enabled flag in its cell, so what
// the code (or the user, through the console) sets is what the code later reads.
using System;
using System.Collections.Generic;
using System.Linq;
using CoreGraphics;
using Foundation;

namespace AppKit
{
	public enum NSCellStateValue : long
	{
		Mixed = -1,
		Off = 0,
		On = 1,
	}

	public enum NSTextAlignment : ulong
	{
		Left = 0,
		Right = 1,
		Center = 2,
		Justified = 3,
		Natural = 4,
	}

	public enum NSButtonType : ulong
	{
		MomentaryLightButton = 0,
		PushOnPushOff = 1,
		Toggle = 2,
		Switch = 3,
		Radio = 4,
		MomentaryChange = 5,
		OnOff = 6,
		MomentaryPushIn = 7,
	}

	public enum NSBezelStyle : ulong
	{
		Rounded = 1,
		RegularSquare = 2,
		ShadowlessSquare = 6,
		Inline = 15,
	}

	public class NSCell : NSObject
	{
		string text = "";
		NSAttributedString attributed;

		public NSCell () { }
		public NSCell (string aString) { text = aString ?? ""; }

		public virtual string Title {
			get { return text; }
			set { text = value ?? ""; }
		}

		public virtual string StringValue {
			get { return text; }
			set { text = value ?? ""; }
		}

		/// <summary>The attributed text set last, while the plain text is still its text.</summary>
		public NSAttributedString AttributedStringValue {
			get { return attributed != null && attributed.Value == text ? attributed : new NSAttributedString (text); }
			set {
				attributed = value;
				text = value == null ? "" : value.Value;
			}
		}

		public NSCellStateValue State { get; set; }
		public bool Enabled { get; set; } = true;
		public NSView ControlView { get; set; }
		public NSFont Font { get; set; } = NSFont.SystemFontOfSize (NSFont.SystemFontSize);
		public NSTextAlignment Alignment { get; set; }
		public NSImage Image { get; set; }
		public nint Tag { get; set; }

		/// <summary>The size the cell's text needs within the bounds' width (an estimate).</summary>
		public CGSize CellSizeForBounds (CGRect aRect) => TextMetrics.Measure (text, Font == null ? NSFont.SystemFontSize : Font.PointSize, aRect.Width);
	}

	public class NSActionCell : NSCell
	{
		public NSActionCell () { }
		public NSActionCell (string aString) : base (aString) { }
	}

	public class NSButtonCell : NSActionCell
	{
	}

	public class NSTextFieldCell : NSActionCell
	{
		public NSTextFieldCell () { }
		public NSTextFieldCell (string aString) : base (aString) { }

		public NSColor TextColor { get; set; }
		public NSColor BackgroundColor { get; set; }
		public string PlaceholderString { get; set; }
	}

	public class NSTableHeaderCell : NSTextFieldCell
	{
	}

	public class NSControl : NSView
	{
		NSCell cell;

		public NSControl () { }
		public NSControl (CGRect frameRect) : base (frameRect) { }
		public NSControl (IntPtr handle) : base (handle) { }
		public NSControl (NSCoder coder) : base (coder) { }

		protected virtual NSCell CreateCell () => new NSActionCell ();

		public NSCell Cell {
			get {
				if (cell == null)
					cell = CreateCell ();
				cell.ControlView = this;
				return cell;
			}
			set { cell = value; }
		}

		public virtual string StringValue {
			get { return Cell.StringValue; }
			set { Cell.StringValue = value; }
		}

		public virtual NSAttributedString AttributedStringValue {
			get { return Cell.AttributedStringValue; }
			set { Cell.AttributedStringValue = value; }
		}

		public virtual double DoubleValue {
			get {
				double d;
				return double.TryParse (StringValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) ? d : 0;
			}
			set { StringValue = value.ToString (System.Globalization.CultureInfo.InvariantCulture); }
		}

		public virtual bool Enabled {
			get { return Cell.Enabled; }
			set { Cell.Enabled = value; }
		}

		public virtual NSFont Font {
			get { return Cell.Font; }
			set { Cell.Font = value; }
		}

		public virtual NSTextAlignment Alignment {
			get { return Cell.Alignment; }
			set { Cell.Alignment = value; }
		}

		public override nint Tag {
			get { return Cell.Tag; }
			set { Cell.Tag = value; }
		}

		/// <summary>Raised when the user uses the control (a click, a choice, Return in a text field).</summary>
		public event EventHandler Activated;

		internal bool HasActivatedHandlers => Activated != null;

		/// <summary>
		/// Does nothing in this stub, so the frame stays as it was set, unlike AppKit, where
		/// SizeToFit resizes the control to the size its cell needs.
		/// </summary>
		public virtual void SizeToFit () { }

		/// <summary>Acts as a click: raises Activated.</summary>
		internal virtual void PerformClick ()
		{
			Activated?.Invoke (this, EventArgs.Empty);
		}
	}

	public class NSButton : NSControl
	{
		public NSButton () { }
		public NSButton (CGRect frameRect) : base (frameRect) { }
		public NSButton (IntPtr handle) : base (handle) { }
		public NSButton (NSCoder coder) : base (coder) { }

		protected override NSCell CreateCell () => new NSButtonCell ();

		public new NSButtonCell Cell => (NSButtonCell) base.Cell;

		public virtual string Title {
			get { return Cell.Title; }
			set { Cell.Title = value; }
		}

		public string AlternateTitle { get; set; }

		public NSCellStateValue State {
			get { return Cell.State; }
			set { Cell.State = value; }
		}

		public NSImage Image {
			get { return Cell.Image; }
			set { Cell.Image = value; }
		}

		public string KeyEquivalent { get; set; }
		public NSBezelStyle BezelStyle { get; set; }
		public bool Bordered { get; set; } = true;

		internal NSButtonType ButtonType { get; private set; }

		/// <summary>
		/// In this stub this only records the type, and PerformClick never changes State, unlike
		/// AppKit, where a click on a switch, radio or toggle button changes its state.
		/// </summary>
		public void SetButtonType (NSButtonType aType) => ButtonType = aType;


	}

	public class NSTextField : NSControl
	{
		public NSTextField () { }
		public NSTextField (CGRect frameRect) : base (frameRect) { }
		public NSTextField (IntPtr handle) : base (handle) { }
		public NSTextField (NSCoder coder) : base (coder) { }

		protected override NSCell CreateCell () => new NSTextFieldCell ();

		public new NSTextFieldCell Cell => (NSTextFieldCell) base.Cell;

		public bool Editable { get; set; } = true;
		public bool Selectable { get; set; } = true;
		public bool Bezeled { get; set; } = true;
		public bool Bordered { get; set; }
		public bool DrawsBackground { get; set; }
		public bool AllowsEditingTextAttributes { get; set; }
		public string PlaceholderString {
			get { return Cell.PlaceholderString; }
			set { Cell.PlaceholderString = value; }
		}

		public NSColor TextColor {
			get { return Cell.TextColor; }
			set { Cell.TextColor = value; }
		}

		public NSColor BackgroundColor {
			get { return Cell.BackgroundColor; }
			set { Cell.BackgroundColor = value; }
		}


	}

	public enum NSImageFrameStyle : ulong
	{
		None = 0,
		Photo = 1,
		GrayBezel = 2,
		Groove = 3,
		Button = 4,
	}

	public class NSImageView : NSControl
	{
		public NSImageView () { }
		public NSImageView (CGRect frameRect) : base (frameRect) { }
		public NSImageView (IntPtr handle) : base (handle) { }
		public NSImageView (NSCoder coder) : base (coder) { }

		public NSImage Image { get; set; }
		public NSImageFrameStyle ImageFrameStyle { get; set; }
	}

	public enum NSProgressIndicatorStyle : ulong
	{
		Bar = 0,
		Spinning = 1,
	}

	public class NSProgressIndicator : NSView
	{
		public NSProgressIndicator () { }
		public NSProgressIndicator (CGRect frameRect) : base (frameRect) { }
		public NSProgressIndicator (IntPtr handle) : base (handle) { }
		public NSProgressIndicator (NSCoder coder) : base (coder) { }

		public double DoubleValue { get; set; }
		public double MinValue { get; set; }
		public double MaxValue { get; set; } = 100;
		public bool Indeterminate { get; set; }
		public NSProgressIndicatorStyle Style { get; set; }

		internal bool Animating { get; private set; }

		public void StartAnimation (NSObject sender) => Animating = true;
		public void StopAnimation (NSObject sender) => Animating = false;
	}

	public class NSPopUpButton : NSButton
	{
		readonly NSMenu menu = new NSMenu ("");
		nint selected = -1;

		public NSPopUpButton () { }
		public NSPopUpButton (IntPtr handle) : base (handle) { }
		public NSPopUpButton (NSCoder coder) : base (coder) { }

		public NSMenuItem[] Items () => menu.ItemArray ();

		public nint ItemCount => menu.Count;

		public NSMenuItem SelectedItem => selected >= 0 && selected < menu.Count ? menu.ItemAt (selected) : null;

		public nint IndexOfSelectedItem => SelectedItem == null ? -1 : selected;

		public string TitleOfSelectedItem => SelectedItem?.Title;

		public override string Title {
			get { return TitleOfSelectedItem ?? ""; }
			set { SelectItem (value); }
		}

		public bool AutoEnablesItems {
			get { return menu.AutoEnablesItems; }
			set { menu.AutoEnablesItems = value; }
		}

		public NSMenuItem ItemAtIndex (nint index) => index >= 0 && index < menu.Count ? menu.ItemAt (index) : null;

		public void InsertItem (string title, nint index)
		{
			// Unlike AppKit, where inserting a title that is already present first removes the
			// existing item, this stub keeps both items with that title.
			menu.InsertItem (new NSMenuItem (title), index);
			if (selected >= index)
				selected++;
		}

		public void RemoveAllItems ()
		{
			menu.RemoveAllItems ();
			selected = -1;
		}

		public void SelectItem (nint index) => selected = index;

		public void SelectItem (string title)
		{
			selected = Array.FindIndex (Items (), i => i.Title == title);
		}

		public void SelectItem (NSMenuItem item)
		{
			selected = Array.IndexOf (Items (), item);
		}
	}

	public class NSComboBox : NSTextField
	{
		readonly List<NSObject> items = new List<NSObject> ();
		nint selected = -1;

		public NSComboBox () { }
		public NSComboBox (IntPtr handle) : base (handle) { }
		public NSComboBox (NSCoder coder) : base (coder) { }

		public nint Count => items.Count;

		public NSObject[] Values => items.ToArray ();

		internal nint SelectedIndex => selected;

		internal NSObject SelectedValue => selected >= 0 && selected < items.Count ? items [(int) selected] : null;

		public void Add (NSObject value) => items.Add (value);

		public void Add (NSObject[] values) => items.AddRange (values);

		public void SelectItem (nint index)
		{
			selected = index;
			if (SelectedValue != null)
				StringValue = SelectedValue.ToString ();
		}
	}

	public enum NSBoxType : ulong
	{
		NSBoxPrimary = 0,
		NSBoxSecondary = 1,
		NSBoxSeparator = 2,
		NSBoxOldStyle = 3,
		NSBoxCustom = 4,
	}

	public enum NSTitlePosition : ulong
	{
		NoTitle = 0,
		AboveTop = 1,
		AtTop = 2,
		BelowTop = 3,
		AboveBottom = 4,
		AtBottom = 5,
		BelowBottom = 6,
	}

	public enum NSBorderType : ulong
	{
		NoBorder = 0,
		LineBorder = 1,
		BezelBorder = 2,
		GrooveBorder = 3,
	}

	public class NSBox : NSView
	{
		public NSBox () { }
		public NSBox (CGRect frameRect) : base (frameRect) { }
		public NSBox (IntPtr handle) : base (handle) { }
		public NSBox (NSCoder coder) : base (coder) { }

		public virtual string Title { get; set; } = "";
		public NSBoxType BoxType { get; set; }
		public virtual NSTitlePosition TitlePosition { get; set; }
		public NSBorderType BorderType { get; set; }
		public NSColor BorderColor { get; set; }
		public bool Transparent { get; set; }
	}

	public class NSClipView : NSView
	{
		public NSClipView () { }
		public NSClipView (IntPtr handle) : base (handle) { }
		public NSClipView (NSCoder coder) : base (coder) { }

		NSView documentView;

		public NSView DocumentView {
			get { return documentView; }
			set {
				documentView?.RemoveFromSuperview ();
				documentView = value;
				if (value != null)
					AddSubview (value);
			}
		}

		/// <summary>
		/// Does nothing in this stub, unlike AppKit, which moves the clip view's bounds origin to
		/// the point and so scrolls the document view.
		/// </summary>
		public void ScrollToPoint (CGPoint newOrigin) { }
	}

	public class NSScrollView : NSView
	{
		readonly NSClipView contentView = new NSClipView ();

		public NSScrollView () { AddSubview (contentView); }
		public NSScrollView (CGRect frameRect) : base (frameRect) { AddSubview (contentView); }
		public NSScrollView (IntPtr handle) : base (handle) { AddSubview (contentView); }
		public NSScrollView (NSCoder coder) : base (coder) { AddSubview (contentView); }

		public NSClipView ContentView => contentView;

		public NSView DocumentView {
			get { return contentView.DocumentView; }
			set { contentView.DocumentView = value; }
		}

	}

	public class NSStackView : NSView
	{
		public NSStackView () { }
		public NSStackView (IntPtr handle) : base (handle) { }
		public NSStackView (NSCoder coder) : base (coder) { }

		/// <summary>
		/// In this stub the view only becomes a plain subview and no stacking layout is done,
		/// unlike AppKit, which also adds it to the arranged subviews and lays it out along the
		/// stack's orientation.
		/// </summary>
		public void AddArrangedSubview (NSView view) => AddSubview (view);
	}

	public class NSMenu : NSObject
	{
		readonly List<NSMenuItem> items = new List<NSMenuItem> ();

		public NSMenu () { }
		public NSMenu (string aTitle) { Title = aTitle ?? ""; }

		public string Title { get; set; } = "";
		public bool AutoEnablesItems { get; set; } = true;

		public nint Count => items.Count;

		public NSMenuItem[] ItemArray () => items.ToArray ();

		public NSMenuItem ItemAt (nint index) => items [(int) index];

		public void AddItem (NSMenuItem newItem)
		{
			if (newItem == null)
				return;
			// In this stub an item that already belongs to another menu is moved here, unlike
			// AppKit, which throws when the item is already in a menu.
			newItem.Menu?.items.Remove (newItem);
			items.Add (newItem);
			newItem.Menu = this;
		}

		public void InsertItem (NSMenuItem newItem, nint index)
		{
			newItem.Menu?.items.Remove (newItem);
			// In this stub an index past the end appends the item, unlike AppKit, which throws for
			// an index beyond the item count.
			items.Insert ((int) Math.Min ((long) index, items.Count), newItem);
			newItem.Menu = this;
		}

		public void RemoveAllItems ()
		{
			foreach (var item in items)
				item.Menu = null;
			items.Clear ();
		}
	}

	public class NSMenuItem : NSObject
	{
		public NSMenuItem () { }
		public NSMenuItem (string title) { Title = title ?? ""; }
		public NSMenuItem (IntPtr handle) : base (handle) { }
		public NSMenuItem (NSCoder coder) : base (coder) { }

		public string Title { get; set; } = "";
		public bool Enabled { get; set; } = true;
		public NSMenu Menu { get; internal set; }
		public NSMenu Submenu { get; set; }
		public bool HasSubmenu => Submenu != null;
		public event EventHandler Activated;

		internal void PerformClick ()
		{
			Activated?.Invoke (this, EventArgs.Empty);
		}
	}
}
