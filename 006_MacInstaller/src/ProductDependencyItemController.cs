/*
 * Binds one dependency row from the ProductDependencyItem nib to a ProductDependencyModel. On
 * wake, the checkbox shows the model's name, enabled flag and checked state, and the text field
 * shows its state string. Toggling the checkbox writes the new selection back to the model and
 * then raises OnChecked.
 */
using System;

using Foundation;
using AppKit;

namespace MacInstaller
{
	[Register ("ProductDependencyItemController")]
	public partial class ProductDependencyItemController : NSViewController
	{
		public ProductDetailsController.ProductDependencyModel Model { get; private set; }

		public event EventHandler OnChecked;

		public new ProductDependencyItem View {
			get {
				return (ProductDependencyItem)base.View;
			}
		}

		public ProductDependencyItemController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		/// <summary>
		/// Called when created directly from a XIB file
		/// </summary>
		/// <param name="coder">Coder.</param>
		[Export ("initWithCoder:")]
		public ProductDependencyItemController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		public ProductDependencyItemController () : base ("ProductDependencyItem", NSBundle.MainBundle)
		{
			Initialize ();
		}

		/// <summary>
		/// AwakeFromNib dereferences Model, so the view must not be loaded before the assignment
		/// below runs after this().
		/// </summary>
		public ProductDependencyItemController (ProductDetailsController.ProductDependencyModel model) : this ()
		{
			Initialize ();
			Model = model;
		}

		void Initialize ()
		{
		}

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();

			Name.Title = Model.Name;
			Name.Enabled = Model.IsEnabled;
			Name.State = Model.IsChecked ? NSCellStateValue.On : NSCellStateValue.Off;
			Name.Activated += (sender, e) => {
				Model.SetSelectedForInstallation (Name.State == NSCellStateValue.On);
				OnChecked (this, e);
			};

			Size.StringValue = Model.State;
		}
	}
}
