/*
 * Drives one product entry made of a checkbox, a label and an icon, tied to an installer software
 * item. Text, Icon and IsSelected can be set before the nib loads: their values are held in
 * fields, and AwakeFromNib copies them into the outlets, links the view back to this controller
 * and subscribes to the checkbox. A checkbox press, or a left-button release anywhere on an
 * enabled entry, raises Clicked. Enabled greys out all three controls.
 */
using System;

using MonoMac.AppKit;
using MonoMac.Foundation;
using System.Drawing;

using Xamarin.Web.Installer;

namespace MacInstaller
{
	[Register ("SelectableProductController")]
	public class SelectableProductController : NSViewController
	{
		#region Outlets
		[Outlet]
		NSImageView Image {
			get;
			set;
		}

		[Outlet]
		NSTextField Label {
			get;
			set;
		}

		[Outlet]
		NSButton CheckBox {
			get;
			set;
		}
		#endregion

		#region Private Variables
		string labelTitle;
		NSImage image;
		bool enabled = true;
		bool selected;
		Xamarin.Web.Installer.Installer.ISoftwareItem softwareItem;
		#endregion
		
		#region Events
		public event EventHandler Clicked;
		#endregion
		
		#region Computed Properties
		public new SelectableProduct View {
			get { return (SelectableProduct)base.View; }
		}

		public Xamarin.Web.Installer.Installer.ISoftwareItem SoftwareItem {
			get { return softwareItem; }
			set { softwareItem = value; }
		}

		public bool Enabled {
			get { return enabled; }
			set { enabled = value; SetEnabled (); }
		}
		
		public bool IsSelected {
			// Reads the checkbox itself, so it returns false before the nib loads even after true
			// was set. The stored value is applied in AwakeFromNib.
			get { 
				if (CheckBox == null)
					return false;
				return CheckBox.State == NSCellStateValue.On;
			}
			set { 
				selected = value; 
				if (CheckBox != null)
					CheckBox.State = value ? NSCellStateValue.On : NSCellStateValue.Off; 
			}
		}
		
		public string Text {
			get {
				// Returns an empty string instead of null while the label is not loaded.
				if (Label == null)
					return labelTitle ?? string.Empty;
				else
					return Label.StringValue;
			}
			set {
				if (Label == null)
					labelTitle = value;
				else
					Label.StringValue = value;
			}
		}

		public NSImage Icon {
			get {
				if (Image == null)
					return image;
				else
					return Image.Image;
			}
			set {
				if (Image == null)
					image = value;
				else
					Image.Image = value;
			}
		}
		#endregion
		
		#region Constructors
		// Called when created from unmanaged code
		public SelectableProductController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public SelectableProductController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		// Call to load from the XIB/NIB file
		public SelectableProductController () : base ("SelectableProduct", NSBundle.MainBundle)
		{
			Initialize ();
		}
		
		// Shared initialization code
		void Initialize ()
		{
		}
		#endregion

		void ReleaseDesignerOutlets ()
		{
			if (Image != null) {
				Image.Dispose ();
				Image = null;
			}
			
			if (Label != null) {
				Label.Dispose ();
				Label = null;
			}
			
			if (CheckBox != null) {
				CheckBox.Dispose ();
				CheckBox = null;
			}
		}
		
		#region Events
		public override void AwakeFromNib ()
		{
			// Lets SelectableProduct forward its mouse events here.
			View.Controller = this;

			if (!string.IsNullOrEmpty (labelTitle)) {
				Label.StringValue = labelTitle;
			} else {
				Label.StringValue = string.Empty;
			}

			if (image != null)
				Image.Image = image;

			CheckBox.State = selected ? NSCellStateValue.On : NSCellStateValue.Off;
			CheckBox.Activated += CheckboxToggled;

			SetEnabled ();
		}

		void CheckboxToggled (object sender, EventArgs e)
		{
			OnClicked ();
		}

		public bool AcceptsFirstMouse (NSEvent theEvent)
		{
			return true;
		}

		public override void MouseUp (NSEvent theEvent)
		{
			// A release on the entry body flips the checkbox by hand and then reports the click
			// the same way a checkbox press does. Disabled entries and non-left buttons are
			// ignored.
			if (!enabled || theEvent.Type != NSEventType.LeftMouseUp)
				return;

			CheckBox.State = CheckBox.State == NSCellStateValue.On ? NSCellStateValue.Off : NSCellStateValue.On;
			OnClicked ();
		}
		
		void OnClicked ()
		{
			if (Clicked == null)
				return;

			Clicked (this, EventArgs.Empty);
		}
		#endregion
		
		/// <summary>
		/// Each outlet is null-checked so that Enabled can be set before AwakeFromNib, which calls
		/// this again. Disabled labels turn light grey.
		/// </summary>
		void SetEnabled ()
		{
			if (CheckBox != null)
				CheckBox.Enabled = enabled;

			if (Image != null)
				Image.Enabled = enabled;

			if (Label != null) {
				Label.Enabled = enabled;
				Label.TextColor = enabled ? NSColor.Black : NSColor.LightGray;
			}
		}
	}
}
