using System;
using System.Text;

using Foundation;
using AppKit;
using Mono.Unix;
using Xamarin.Web.Installer;

namespace MacInstaller
{
	[Register ("ProductSlideController")]
	public partial class ProductSlideController : NSViewController
	{
		/// <summary>
		/// The slide model used to populate the UI.
		/// </summary>
		SlideModel slideModel;

		/// <summary>
		/// Used to cache the text for when the UI elements don't exist just yet.
		/// </summary>
		StringBuilder
			headerText,
			descriptionText,
			linkText;

		/// <summary>
		/// Used to cache the background image for when the UI elements don't exist just yet.
		/// </summary>
		NSImage background;

		/// <summary>
		/// Chevron image is loaded straight into its outlet in AwakeFromNib, so this field is never
		/// read.
		/// </summary>
		NSImage chevron;

		/// <summary>
		/// The "default" slide for when things go awry.
		/// </summary>
		public static SlideModel
			ErrorSlide = new SlideModel () {
				Header = Catalog.GetString ("We're sorry about that"),
				Description = Catalog.GetString ("Retry if your connection is unstable, or contact\nus if you think the problem is on our side."),
				URL = new NSUrl (FWLink.Support),
				LinkText = Catalog.GetString ("Get Support"),
				BackgroundImgName = "slide-error"
			},
			XFormsSlide = new SlideModel () {
				Header = Catalog.GetString ("Get started with Xamarin.Forms"),
				Description = Catalog.GetString ("Native UIs for iOS, Android and Windows\nfrom a single, shared codebase."),
				URL = new NSUrl (FWLink.Documentation),
				LinkText = Catalog.GetString ("Developer Center"),
				BackgroundImgName = "slide-xf"
			};

		static string
			CHEVRON_IMG_NAME = "hero-chevron";

		/// <summary>
		/// Occurs when this <see cref="ProductSlideController" /> is clicked.
		/// </summary>
		public event EventHandler Clicked;

		/// <summary>
		/// Gets or sets the background image.
		/// </summary>
		/// <value>The background image.</value>
		public NSImage BackgroundImage {
			get {
				return Background == null ? null : Background.Image;
			}
			set {
				// Setting may come from any thread; before the nib loads the image is parked in
				// the field and applied later in AwakeFromNib.
				RunOnMainThread (delegate {
					if (Background == null)
						background = value;
					else
						Background.Image = value;
				});
			}
		}

		/// <summary>
		/// Gets the header text.
		/// </summary>
		/// <value>The header text.</value>
		public string HeaderText {
			get {
				// Before the outlets exist the cached builder is used, and an unset cache reads as
				// an empty string rather than null.
				return Header != null ? Header.StringValue : (headerText == null ? string.Empty : headerText.ToString ());
			}
		}

		/// <summary>
		/// Gets the description text.
		/// </summary>
		/// <value>The description text.</value>
		public string DescriptionText {
			get {
				return Description != null ? Description.StringValue : (descriptionText == null ? string.Empty : descriptionText.ToString ());
			}
		}

		/// <summary>
		/// Gets the link button text.
		/// </summary>
		/// <value>The link button text.</value>
		public string LinkText {
			get {
				return Link != null ? Link.StringValue : (linkText == null ? string.Empty : linkText.ToString ());
			}
		}

		/// <summary>
		/// Gets or sets the identifier.
		/// </summary>
		/// <value>The identifier.</value>
		public string ID { get; set; }

		public new ProductSlide View {
			get {
				return (ProductSlide)base.View;
			}
		}

		/// <summary>
		/// Called when created from unmanaged code
		/// </summary>
		/// <param name="handle">Handle.</param>
		public ProductSlideController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		/// <summary>
		/// Called when created directly from a XIB file
		/// </summary>
		/// <param name="coder">Coder.</param>
		[Export ("initWithCoder:")]
		public ProductSlideController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		void Initialize ()
		{
		}

		public ProductSlideController () : base ("ProductSlide", NSBundle.MainBundle)
		{
			Initialize ();
		}

		/// <summary>
		/// A model is required because SetSlideFields and MouseUp read it without checking for
		/// null.
		/// </summary>
		public ProductSlideController (SlideModel sm) : this ()
		{
			if (sm == null)
				throw new ArgumentNullException ("sm");

			slideModel = sm;
		}

		/// <summary>
		/// Header, description and image come from the item's generic name; unknown names leave
		/// them null.
		/// </summary>
		public ProductSlideController (Xamarin.Web.Installer.Installer.ISoftwareItem si) : this (new SlideModel (si))
		{
		}

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();

			// The view forwards mouse events through this back-reference, so it must be set before
			// any tracking area is added.
			View.Controller = this;

			// Applies an image that was assigned before the outlets were connected.
			if (background != null)
				Background.Image = background;

			Chevron.Image = MiscExtensions.GetImageResource (CHEVRON_IMG_NAME).GetNativeImage<NSImage> ();

			// Fields are filled here, after the outlets exist; SetSlideFields returns early if any
			// outlet is still null.
			SetSlideFields ();
			CreateTrackingArea ();

			View.WantsLayer = true;
		}

		public override void ViewDidLayout ()
		{
			base.ViewDidLayout ();

			// The description is first given a tall 1000-point frame so the cell can measure its
			// full wrapped height, then shrunk to exactly that height so multi-line text is not
			// clipped.
			Description.Frame = new CoreGraphics.CGRect (Description.Frame.X, Description.Frame.Y, Description.Frame.Width, 1000f);
			var ideal = Description.Cell.CellSizeForBounds (Description.Frame);
			Description.Frame = new CoreGraphics.CGRect (Description.Frame.X, Description.Frame.Y, Description.Frame.Width, ideal.Height);
		}

		/// <summary>
		/// Fades the out this slide.
		/// </summary>
		public void FadeOut (bool immediately = false)
		{
			NSAnimationContext.RunAnimation ((context) => {
				// Zero duration is used when hiding slides at setup so they vanish without a
				// visible fade.
				context.Duration = immediately ? 0 : 1;
				View.Animator.SetValueForKey (
					NSNumber.FromFloat (0f),
					new NSString ("alphaValue"));
			}, delegate {
				// Hidden only after the fade finishes, so the fade stays visible and a hidden
				// slide takes no clicks.
				View.Hidden = true;
			});
		}

		/// <summary>
		/// Fades in this slide.
		/// </summary>
		public void FadeIn ()
		{
			// Must be unhidden before the fade starts, otherwise the alpha change would not be
			// seen.
			View.Hidden = false;

			NSAnimationContext.RunAnimation ((context) => {
				context.Duration = 1;
				View.Animator.SetValueForKey (
					NSNumber.FromFloat (1f),
					new NSString ("alphaValue"));
			}, delegate {
			});
		}

		void CreateTrackingArea ()
		{
			var opts = NSTrackingAreaOptions.ActiveInKeyWindow |
							NSTrackingAreaOptions.CursorUpdate | NSTrackingAreaOptions.MouseEnteredAndExited;

			// The area covers only the bounds at creation time; it is not refreshed if the view is
			// resized later.
			var trackingArea = new NSTrackingArea (View.Bounds, opts, this, null);
			View.AddTrackingArea (trackingArea);
		}

		public override void CursorUpdate (NSEvent theEvent)
		{
			base.CursorUpdate (theEvent);
			// Shows the pointing-hand cursor over the whole slide to signal that it is clickable.
			NSCursor.PointingHandCursor.Set ();
		}

		/// <summary>
		/// Sets the slide fields from the model.
		/// </summary>
		public void SetSlideFields ()
		{
			if (Header == null || Description == null || Link == null)
				return;

			Header.StringValue = slideModel.Header ?? string.Empty;
			Description.StringValue = slideModel.Description ?? string.Empty;
			SetLink ();
			BackgroundImage = MiscExtensions.GetImageResource (slideModel.BackgroundImgName).GetNativeImage<NSImage> ();
		}

		/// <summary>
		/// Sets up the link.
		/// </summary>
		void SetLink ()
		{
			Link.AllowsEditingTextAttributes = true;
			Link.Selectable = true;

			// LinkText is usually already localized by the model, so it goes through the catalog a
			// second time here.
			Link.StringValue = Catalog.GetString (slideModel.LinkText);
		}

		public bool AcceptsFirstMouse (NSEvent theEvent)
		{
			return true;
		}

		public override void MouseUp (NSEvent theEvent)
		{
			// Only a left-button release opens the link.
			if (theEvent.Type != NSEventType.LeftMouseUp)
				return;

			var workspace = new NSWorkspace ();
			workspace.OpenUrl (slideModel.URL);
		}

		/// <summary>
		/// Runs the on main thread.
		/// </summary>
		/// <param name="code">Code.</param>
		void RunOnMainThread (Action code)
		{
			using (ThreadWrapper.Get ())
			{
				InvokeOnMainThread (delegate {
					code.Invoke ();
				});
			}
		}

		/// <summary>
		/// The slide model, populated abstractly from an <see cref="Xamarin.Web.Installer.Installer.ISoftwareItem" />.
		/// </summary>
		public class SlideModel
		{
			public SlideModel () { }
			public SlideModel (Xamarin.Web.Installer.Installer.ISoftwareItem si) : this (si.GenericName, si.Name) { }

			public SlideModel (string genericName, string name = "")
			{
				// Known product names choose the header, description and background; any other
				// name leaves those null but still gets the link and URL below.
				switch (genericName) {
				case "MonoDevelop":
					Header = string.Format (Catalog.GetString ("Get started with {0}"), name);
					Description = Catalog.GetString ("A mobile-first cloud-first IDE,\nmade for the Mac.");
					BackgroundImgName = "slide-xs";
					break;
				case "VisualStudioMac":
					Header = string.Format (Catalog.GetString ("Get started with {0}"), name);
					Description = Catalog.GetString ("A mobile-first cloud-first IDE,\nmade for the Mac.");
					BackgroundImgName = "slide-vs";
					break;
				case "XAndroid":
					Header = name;
					Description = Catalog.GetString ("Native mobile apps for Android\nAndroid Wear, and Android TV with .NET.");
					BackgroundImgName = "slide-android";
					break;
				case "XIOS":
				case "XAMMAC":
					// Both iOS and Mac items share one combined slide, so the product name is
					// ignored.
					Header = string.Format (Catalog.GetString ("Xamarin SDKs for iOS & macOS"));
					Description = Catalog.GetString ("Native mobile apps for iOS, macOS,\ntvOS and watchOS with .NET.");
					BackgroundImgName = "slide-ios";
					break;
				default:
					break;
				}

				LinkText = Catalog.GetString ("Developer Center");
				URL = new NSUrl (FWLink.Documentation);
			}

			public string Header {
				get;
				set;
			}

			public string Description {
				get;
				set;
			}

			public NSUrl URL {
				get;
				set;
			}

			public string LinkText {
				get;
				set;
			}

			public string BackgroundImgName {
				get;
				set;
			}
		}
	}
}
