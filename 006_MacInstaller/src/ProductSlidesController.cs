using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

using Foundation;
using AppKit;
using Mono.Unix;
using Xamarin.Web.Installer;
using ISoftwareItem = Xamarin.Web.Installer.Installer.ISoftwareItem;

namespace MacInstaller
{
	[Register ("ProductSlidesController")]
	public partial class ProductSlidesController : NSViewController
	{
		Timer switchTimer;
		int SWITCH_INTERVAL = 30000;
		int currentSlideIndex;
		List<ProductSlideController> productSlideControllers = new List<ProductSlideController> ();
		ProductSlideController errorSlideController = new ProductSlideController (ProductSlideController.ErrorSlide);

		/// <summary>
		/// Gets the list of <see cref="Xamarin.Web.Installer.Installer.ISoftwareItem" />s
		/// used to populate the product slides.
		/// </summary>
		/// <value>The software items.</value>
		public List<ISoftwareItem> SoftwareItems { get; }

		/// <summary>
		/// Gets a value indicating whether this instance is on error slide.
		/// </summary>
		/// <value><c>true</c> if this instance is on error slide; otherwise, <c>false</c>.</value>
		public bool IsOnErrorSlide {
			get;
			private set;
		}

		/// <summary>
		/// Gets the view for this <see cref="ProductSlidesController" />.
		/// </summary>
		/// <value>The view.</value>
		public new ProductSlides View {
			get {
				return (ProductSlides)base.View;
			}
		}

		/// <summary>
		/// Called when created from unmanaged code
		/// </summary>
		/// <param name="handle">Handle.</param>
		public ProductSlidesController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		/// <summary>
		/// Called when created directly from a XIB file
		/// </summary>
		/// <param name="coder">Coder.</param>
		[Export ("initWithCoder:")]
		public ProductSlidesController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		public ProductSlidesController () : base ("ProductSlides", NSBundle.MainBundle)
		{
			Initialize ();
		}

		public ProductSlidesController (IEnumerable<ISoftwareItem> sis) : this ()
		{
			if (sis == null)
				throw new ArgumentNullException ("sis");

			SoftwareItems = sis.ToList ();

			PopulateSubviewsFromProducts ();
			StartSlidesSwitching ();
		}

		void Initialize ()
		{
		}

		public override void AwakeFromNib ()
		{
		}

		/// <summary>
		/// Clears any present subviews.
		/// </summary>
		void ClearSubviews ()
		{
			foreach (var v in View.Subviews)
				v.RemoveFromSuperview ();
		}

		/// <summary>
		/// Populates the subviews with controllers based on the <see cref="SoftwareItems" />.
		/// </summary>
		void PopulateSubviewsFromProducts ()
		{
			// This compares two constant strings, so it is always true and the Visual Studio slide
			// is always chosen.
			var isVsInstall = "Visual Studio".Contains ("Visual Studio");

			productSlideControllers.Clear ();

			// The IDE slide is always first, so there is at least one slide even with no software
			// items.
			productSlideControllers.Add (
				new ProductSlideController (
					new ProductSlideController.SlideModel (isVsInstall ? "VisualStudioMac" : "MonoDevelop", isVsInstall ? "Visual Studio" : "Xamarin Studio")));

			var android = SoftwareItems.FirstOrDefault (si => si.GenericName == "XAndroid");

			if (android != null) {
				productSlideControllers.Add (
					new ProductSlideController (android));
			}

			if (SoftwareItems.Any (si => si.GenericName == "XAMMAC" || si.GenericName == "XIOS"))
				productSlideControllers.Add (new ProductSlideController (new ProductSlideController.SlideModel ("XAMMAC", string.Empty)));

			// The Forms slide is added if either mobile platform is being installed.
			if (SoftwareItems.Any (si => si.GenericName == "XAndroid" || si.GenericName == "XIOS"))
				productSlideControllers.Add (new ProductSlideController (ProductSlideController.XFormsSlide));

			foreach (var slideController in productSlideControllers) {
				View.AddSubview (slideController.View);
			}

			// Subview order matches list order, so index 0 is the first slide shown and the rest
			// start hidden.
			currentSlideIndex = 0;

			// Every slide but the first is hidden at once with a zero-length fade so only one
			// shows.
			foreach (var v in View.Subviews.Skip (1)) {
				v.Hidden = true;
				((ProductSlide)v).Controller.FadeOut (true);
			}
		}

		/// <summary>
		/// Starts the slides switching.
		/// </summary>
		void StartSlidesSwitching ()
		{
			// Rotation runs only with two or more slides; a single slide stays put with no timer.
			if (productSlideControllers.Count > 1) {
				switchTimer = new Timer () { Interval = SWITCH_INTERVAL, AutoReset = true };

				// The timer fires on a pool thread, so view work is sent to the main thread, where
				// a stopped timer is re-checked so a late tick after ShowErrorSlide does nothing.
				switchTimer.Elapsed += (object obj, ElapsedEventArgs args) => {
					RunOnMainThread (delegate {
						if (!switchTimer.Enabled)
							return;

						var slide = (ProductSlide)View.Subviews [currentSlideIndex];
						slide.Controller.FadeOut (false);
						currentSlideIndex++;

						// Wraps past the last subview back to the first, e.g. with 3 slides the
						// order is 0,1,2,0.
						if (currentSlideIndex > View.Subviews.Count () - 1)
							currentSlideIndex = 0;

						slide = (ProductSlide)View.Subviews [currentSlideIndex];
						slide.Controller.FadeIn ();
					});
				};

				switchTimer.Start ();
			}
		}

		/// <summary>
		/// Shows the error slide.
		/// </summary>
		public void ShowErrorSlide ()
		{
			// Repeat calls are ignored so the error slide is added only once.
			if (IsOnErrorSlide)
				return;

			IsOnErrorSlide = true;

			// Stops rotation first, otherwise the next tick would index into subviews that are
			// about to be removed.
			if (switchTimer != null && switchTimer.Enabled)
				switchTimer.Stop ();

			ClearSubviews ();
			View.AddSubview (errorSlideController.View);
		}

		/// <summary>
		/// Hides the error slide.
		/// </summary>
		public void HideErrorSlide ()
		{
			if (!IsOnErrorSlide)
				return;

			IsOnErrorSlide = false;

			// Rebuilds all slide controllers from SoftwareItems and starts a fresh timer.
			ClearSubviews ();
			PopulateSubviewsFromProducts ();
			StartSlidesSwitching ();
		}

		void RunOnMainThread (Action code)
		{
			using (ThreadWrapper.Get ())
			{
				InvokeOnMainThread (delegate {
					code.Invoke ();
				});
			}
		}
	}
}
