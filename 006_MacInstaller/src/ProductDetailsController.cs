/*
 * Builds the detail panel for one installable product in the product-selection wizard page and,
 * for the Android SDKs, lets the user pick which dependencies to install. The four-argument
 * constructor picks one of several shared static ProductDetailsModel instances by the item's
 * GenericName and fills in its size and, for Android, its dependency models. When the nib loads,
 * AwakeFromNib hides every container and shows only those that product uses. It then fills the
 * text views and pins each one's height to its measured text. Checking an Android dependency
 * rebuilds the dependency models, may select the parent item, and asks the owning page to
 * recompute its download total and install-button state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;
using Color = AppKit.NSColor;

namespace MacInstaller {
	/// <summary>
	/// View controller registered with the Objective-C runtime under this name. It must be created
	/// with the four-argument constructor so that SoftwareItem and model are set before the view
	/// loads.
	/// </summary>
	[Foundation.Register ("ProductDetailsController")]
	public class ProductDetailsController : AppKit.NSViewController {
		/// <summary>
		/// Holds a reference to each dependency row controller created in AwakeFromNib for as long
		/// as this controller lives.
		/// </summary>
		readonly List<ProductDependencyItemController> productDependencyItemControllers = new List<ProductDependencyItemController> ();
		#region Constructors

		// Called when created from unmanaged code
		public ProductDetailsController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		// Called when created directly from a XIB file
		[Foundation.Export ("initWithCoder:")]
		public ProductDetailsController (Foundation.NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		// Call to load from the XIB/NIB file
		public ProductDetailsController () : base ("ProductDetails", Foundation.NSBundle.MainBundle)
		{
			Initialize ();
		}

		/// <summary>
		/// The chained parameterless constructor only prepares the nib; NSViewController loads it
		/// on first access to View, so AwakeFromNib runs later and finds Owner, SoftwareItem and
		/// model already set here.
		/// </summary>
		public ProductDetailsController (WizardPageProductSelectionController owner, ISoftwareItem si, bool shouldDisableDependencies) : this ()
		{
			Owner = owner;
			this.shouldDisableDependencies = shouldDisableDependencies;
			SoftwareItem = si;
			Initialize ();
			LoadModelFromSoftwareItem ();
		}

		/// <summary>
		/// Static, so subscribers hear Android SDK location clicks from every instance; raised only
		/// from the Android button handler in AwakeFromNib.
		/// </summary>
		public static event EventHandler OnAndroidLocationClicked;

		#endregion

		//strongly typed view accessor
		public new ProductDetails View {
			// The cast throws InvalidCastException if the nib's root view is not a ProductDetails.
			get {
				return (ProductDetails)base.View;
			}
		}

		static readonly string LICENSE_AGREEMENT_URL = FWLink.LicenseTerms;
		static readonly string THIRD_PARTY_NOTICES_URL = FWLink.ThirdPartyNotices;

		/// <summary>
		/// Grey (169, 169, 169) used for the additional-info and license text.
		/// </summary>
		static Color DisabledColor = Color.FromRgb (169, 169, 169);

		static bool isVSForMac = "Visual Studio".Contains ("Visual Studio");

		/// <summary>
		/// These models are static and shared by every controller instance;
		/// LoadModelFromSoftwareItem overwrites their SoftwareItem, Size and, for the IDE,
		/// AdditionalInfo, so the last controller built for a product owns them.
		/// </summary>
		static ProductDetailsModel MONODEVELOP_PRODUCT = new ProductDetailsModel {
			IconFileName = isVSForMac ? "icon-app-vs" : "icon-app-xs"
		};

		static ProductDetailsModel WORKBOOKS_PRODUCT = new ProductDetailsModel {
			IconFileName = "icon-app-workbooks_and_inspector"
		};

		static ProductDetailsModel IOS_PRODUCT = new ProductDetailsModel {
			AdditionalInfo = new Foundation.NSMutableAttributedString (Mono.Unix.Catalog.GetString ("Requires Xcode"))
		};

		/// <summary>
		/// Static field initializers run in textual order, so IOS_PRODUCT already exists here and
		/// both models share one AdditionalInfo object.
		/// </summary>
		static ProductDetailsModel MAC_PRODUCT = new ProductDetailsModel {
			AdditionalInfo = IOS_PRODUCT.AdditionalInfo
		};

		static ProductDetailsModel NETCORE_PRODUCT = new ProductDetailsModel ();

		static ProductDetailsModel ANDROID_PRODUCT = new ProductDetailsModel {
			ButtonText = Mono.Unix.Catalog.GetString ("Android SDK Location…")
		};

		ProductDetailsModel model;
		bool shouldDisableDependencies;

		/// <summary>
		/// Runs after the field initializers above and supplies each model's Description, which has
		/// a medium-weight 13-point product name followed by plain text.
		/// </summary>
		static ProductDetailsController ()
		{
			var headerStyle = AppKit.NSFont.SystemFontOfSize (13, AppKit.NSFontWeight.Medium);

			MONODEVELOP_PRODUCT.Description = new Foundation.NSMutableAttributedString (
				(isVSForMac ? "Visual Studio" : "Xamarin Studio").GetStyledString (
				 Color.Black,
				 headerStyle,
				 0));

			MONODEVELOP_PRODUCT.Description.Append (new Foundation.NSAttributedString (Mono.Unix.Catalog.GetString (" is a mobile-first, cloud-first IDE, made for the Mac")));

			MONODEVELOP_PRODUCT.AdditionalInfo = new Foundation.NSMutableAttributedString (Mono.Unix.Catalog.GetString ("Some features require Xcode"));
			// The {0} placeholder sits inside the <url|text> markup that
			// GetAttributedStringWithHyperlinks consumes to build the License text.
			var licenseTextStr = Mono.Unix.Catalog.GetString ("Some software downloaded with Visual Studio is licensed separately as set out in <{0}|3rd Party Notices> or its accompanying license.  " +
				 "By continuing you also agree to those licenses.");

			var licenseTextAttributedStr = String.Format (licenseTextStr, THIRD_PARTY_NOTICES_URL).GetStyledString (
				Color.SecondaryLabelColor,
				AppKit.NSFont.SystemFontOfSize (8), 0);

			MONODEVELOP_PRODUCT.License = licenseTextAttributedStr.GetAttributedStringWithHyperlinks ();

			WORKBOOKS_PRODUCT.Description = new Foundation.NSMutableAttributedString (
				"Workbooks".GetStyledString (Color.Black, headerStyle, 0));

			WORKBOOKS_PRODUCT.Description.Append (new Foundation.NSAttributedString (Mono.Unix.Catalog.GetString (" are live C# documents for experimenting, teaching, training and exploring\n\n")));

			WORKBOOKS_PRODUCT.Description.Append (
			"Inspector".GetStyledString (Color.Black, headerStyle, 0));
			WORKBOOKS_PRODUCT.Description.Append (new Foundation.NSAttributedString (Mono.Unix.Catalog.GetString (" is a debugging and diagnostics aid for your apps")));

			IOS_PRODUCT.Description = new Foundation.NSMutableAttributedString (
				"Xamarin SDKs".GetStyledString (Color.Black, headerStyle, 0));
			IOS_PRODUCT.Description.Append (new Foundation.NSAttributedString (Mono.Unix.Catalog.GetString (" for building iOS, tvOS, and watchOS apps")));

			MAC_PRODUCT.Description = new Foundation.NSMutableAttributedString (
				"Xamarin SDKs".GetStyledString (Color.Black, headerStyle, 0));
			MAC_PRODUCT.Description.Append (new Foundation.NSAttributedString (Mono.Unix.Catalog.GetString (" for building \n" + "macOS apps")));

			ANDROID_PRODUCT.Description = new Foundation.NSMutableAttributedString (
				"Xamarin SDKs".GetStyledString (Color.Black, headerStyle, 0));
			ANDROID_PRODUCT.Description.Append (new Foundation.NSAttributedString (Mono.Unix.Catalog.GetString (" for building Android, Android Wear, and Android TV apps")));

			NETCORE_PRODUCT.Description = new Foundation.NSMutableAttributedString (
				".NET Core".GetStyledString (Color.Black, headerStyle, 0));
			NETCORE_PRODUCT.Description.Append (new Foundation.NSAttributedString (Mono.Unix.Catalog.GetString (" is a high-performance, cross-platform .NET implementation")));
			NETCORE_PRODUCT.AdditionalInfo = new Foundation.NSMutableAttributedString (Mono.Unix.Catalog.GetString ("Includes OpenSSL"));
		}

		public ISoftwareItem SoftwareItem { get; private set; }
		public WizardPageProductSelectionController Owner { get; set; }
		public bool ShouldEnableSDKLocationButton { get; set; }

		void Initialize ()
		{
			// Note: constructor cannot make calls to UI runtime on MacOS X.
			// Use AwakeFromNib method instead.
		}


		/// <summary>
		/// Must run before the view loads, because AwakeFromNib reads model. GenericName must match
		/// one of these cases; otherwise model stays null when Size is assigned below.
		/// </summary>
		void LoadModelFromSoftwareItem ()
		{
			switch (SoftwareItem.GenericName) {
			case ("MonoDevelop"):
			case ("VisualStudioMac"):
				model = MONODEVELOP_PRODUCT;
				model.SoftwareItem = SoftwareItem;

				// First throws InvalidOperationException if no item named XProfiler or MONO is in
				// the installation state. Each version prefers VersionFull and falls back to
				// VersionShort.
				var xprofiler = InstallationState.Instance.SoftwareItems.Values.First (item => item.GenericName == "XProfiler");
				var mono = InstallationState.Instance.SoftwareItems.Values.First (item => item.GenericName == "MONO");
				model.AdditionalInfo = new Foundation.NSMutableAttributedString (
					String.Format (Mono.Unix.Catalog.GetString ("Includes Profiler {0} and\nMono Framework {1}"),
								   xprofiler.VersionFull ?? xprofiler.VersionShort, mono.VersionFull ?? mono.VersionShort));
				break;
			case ("XInspector"):
				model = WORKBOOKS_PRODUCT;
				model.SoftwareItem = SoftwareItem;
				break;
			case ("XIOS"):
				model = IOS_PRODUCT;
				model.SoftwareItem = SoftwareItem;
				break;
			case ("XAMMAC"):
				model = MAC_PRODUCT;
				model.SoftwareItem = SoftwareItem;
				break;
			case ("XAndroid"):
				model = ANDROID_PRODUCT;
				model.SoftwareItem = SoftwareItem;
				// Builds the dependency list now so that the ASDK dependency sets
				// ShouldEnableSDKLocationButton before AwakeFromNib reads it.
				model.ReadDependenciesFromSoftwareItem (shouldDisableDependencies, this);
				break;
			case ("DotNetCore10"):
				model = NETCORE_PRODUCT;
				model.SoftwareItem = SoftwareItem;
				break;
			}

			// A size appears only for items still to install with a non-zero DownloadSize; for
			// example, an installed item or one with DownloadSize 0 gets an empty string, leaving
			// the label blank.
			if (SoftwareItem.NeedsInstall) {
				var sizeValue = SoftwareItem.DownloadSize;
				if (sizeValue == 0) {
					model.Size = string.Empty;
				} else {
					model.Size = Utilities.FormatSize (sizeValue);
				}
			} else {
				model.Size = string.Empty;
			}
		}

		/// <summary>
		/// Resets the panel so that AwakeFromNib can reveal only the containers the current product
		/// uses.
		/// </summary>
		void HideAllFields ()
		{
			IconContainer.Hidden = true;
			DescriptionContainer.Hidden = true;
			DependenciesContainer.Hidden = true;
			VersionedDependenciesContainer.Hidden = true;
			AdditionalInfoContainer.Hidden = true;
			ButtonContainer.Hidden = true;
			DownloadSizeContainer.Hidden = true;
			LicenseWarningContainer.Hidden = true;
		}

		/// <summary>
		/// Replaces the AdditionalInfo text with the model's text, then applies a 1.18 line height
		/// and centering over the whole stored range so the appended text carries them.
		/// </summary>
		void SetAdditionalInfoFromModel ()
		{
			var style = new AppKit.NSMutableParagraphStyle { LineHeightMultiple = 1.18f };

			AdditionalInfo.DefaultParagraphStyle = style;

			AdditionalInfo.TextStorage.MutableString.SetString (new Foundation.NSString (string.Empty));
			AdditionalInfo.TextStorage.Append (model.AdditionalInfo);
			AdditionalInfo.TextStorage.AddAttribute (AppKit.NSStringAttributeKey.ParagraphStyle, style, new Foundation.NSRange (0, AdditionalInfo.TextStorage.Length));
			AdditionalInfo.TextStorage.SetAlignment (AppKit.NSTextAlignment.Center, new Foundation.NSRange (0, AdditionalInfo.TextStorage.MutableString.Length));
			AdditionalInfo.TextColor = DisabledColor;

			// Measures the text at the view's width with unbounded height and pins the scroll view
			// to that height. Each call adds another constraint, so this runs once per view load.
			var size = AdditionalInfo.AttributedString.SizeForWidth ((float)AdditionalInfo.Frame.Size.Width, float.MaxValue);
			AdditionalInfo.EnclosingScrollView.HeightAnchor.ConstraintEqualToConstant (size.Height).Active = true;
		}

		/// <summary>
		/// Selects the parent item once any dependency is selected, unless the user explicitly
		/// deselected the parent. It never clears a selection that is already on; for example,
		/// unchecking every dependency leaves the parent selected.
		/// </summary>
		void MarkParentItemSelectedBasedOnDeps ()
		{
			if (model.SoftwareItem.UserSelectedForInstallation != UserSelectionState.NotSelected
				 && !model.SoftwareItem.SelectedForInstallation) {
				model.SoftwareItem.SelectedForInstallation = model.Dependencies.Any (d => d.SoftwareItem.SelectedForInstallation);
			}
		}

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
			DependenciesHeaderLabel.StringValue = Mono.Unix.Catalog.GetString ("Dependencies");

			HideAllFields ();

			// Uses the same GenericName cases as LoadModelFromSoftwareItem; each case unhides its
			// containers and fills the views that depend on that product.
			switch (SoftwareItem.GenericName) {
			case ("MonoDevelop"):
			case ("VisualStudioMac"):
				IconContainer.Hidden = false;
				DescriptionContainer.Hidden = false;
				AdditionalInfoContainer.Hidden = false;
				LicenseWarningContainer.Hidden = false;

				SetAdditionalInfoFromModel ();

				var style = new AppKit.NSMutableParagraphStyle { LineHeightMultiple = 1.18f };
				LicenseWarning.DefaultParagraphStyle = style;

				LicenseWarning.TextStorage.MutableString.SetString (new Foundation.NSString (string.Empty));
				// model.License is set only on the shared IDE model by the static constructor, so
				// only the IDE case shows it.
				LicenseWarning.TextStorage.Append (model.License);
				LicenseWarning.TextStorage.AddAttribute (AppKit.NSStringAttributeKey.ParagraphStyle, style, new Foundation.NSRange (0, LicenseWarning.TextStorage.Length));
				LicenseWarning.TextStorage.SetAlignment (AppKit.NSTextAlignment.Justified, new Foundation.NSRange (0, LicenseWarning.TextStorage.MutableString.Length));

				// Copies the existing link attributes so only the foreground color changes; the
				// text stays selectable so the embedded link can be clicked.
				var linkAttributes = new Foundation.NSMutableDictionary (LicenseWarning.LinkTextAttributes);
				linkAttributes.SetValueForKey (Color.FromRgb(32, 188, 239), AppKit.NSStringAttributeKey.ForegroundColor);
				LicenseWarning.LinkTextAttributes = linkAttributes;

				LicenseWarning.TextColor = DisabledColor;
				LicenseWarning.Editable = false;
				LicenseWarning.Selectable = true;

				var licenseSize = LicenseWarning.AttributedString.SizeForWidth ((float)LicenseWarning.Frame.Size.Width, float.MaxValue);
				LicenseWarning.EnclosingScrollView.HeightAnchor.ConstraintEqualToConstant (licenseSize.Height).Active = true;
				break;
			case ("XInspector"):
				IconContainer.Hidden = false;
				DescriptionContainer.Hidden = false;
				DownloadSizeContainer.Hidden = false;
				DownloadSize.StringValue = model.Size;
				break;
			case ("XIOS"):
			case ("XAMMAC"):
				DescriptionContainer.Hidden = false;
				AdditionalInfoContainer.Hidden = false;
				DownloadSizeContainer.Hidden = false;
				SetAdditionalInfoFromModel ();
				DownloadSize.StringValue = model.Size;
				break;
			case ("DotNetCore10"):
				DescriptionContainer.Hidden = false;
				AdditionalInfoContainer.Hidden = false;
				DownloadSizeContainer.Hidden = false;
				SetAdditionalInfoFromModel ();
				DownloadSize.StringValue = model.Size;
				break;
			case ("XAndroid"):
				DescriptionContainer.Hidden = false;
				DependenciesContainer.Hidden = false;
				ButtonContainer.Hidden = false;
				DownloadSizeContainer.Hidden = false;
				// Android shows no total size here; each dependency row shows its own size or
				// version in its State text.
				DownloadSize.StringValue = string.Empty;
				foreach (var dependencyModel in model.Dependencies) {
					var dependencyController = new ProductDependencyItemController (dependencyModel);
					// After a row is toggled, the dependency models are rebuilt from the current
					// item selections, which reapplies their selection rules. The parent item is
					// then selected if needed, and the owner recomputes its totals in that order
					// so they see the updated selections.
					dependencyController.OnChecked += (sender, e) => {
						model.ReadDependenciesFromSoftwareItem (shouldDisableDependencies, this);
						MarkParentItemSelectedBasedOnDeps ();
						Owner.CalculateTotalToDownload ();
						Owner.CalculateInstallButtonState ();
					};
					// Each dependency row is fixed at 15 points high inside the stack view.
					dependencyController.View.HeightAnchor.ConstraintEqualToConstant (15).Active = true;
					Dependencies.AddArrangedSubview (dependencyController.View);
					productDependencyItemControllers.Add (dependencyController);
				}

				Dependencies.UpdateConstraintsForSubtreeIfNeeded ();
				// ShouldEnableSDKLocationButton was set by the ASDK dependency model during
				// LoadModelFromSoftwareItem. Disabled dependencies override it below and attach no
				// click handler.
				Button.Enabled = ShouldEnableSDKLocationButton;

				if (shouldDisableDependencies) {
					Button.Enabled = false;
				} else {
					Button.Activated += (sender, e) => {
						OnAndroidLocationClicked.Invoke (this, e);
					};
				}

				// Brings the parent selection and the owner's totals in line with the initial
				// dependency selections before any row is toggled.
				MarkParentItemSelectedBasedOnDeps ();

				Owner.CalculateTotalToDownload ();
				Owner.CalculateInstallButtonState ();
				break;
			}

			// Runs for every product, including those whose icon container stays hidden.
			Icon.Image = model.IconFileName.GetImageResource ().GetNativeImage<AppKit.NSImage> ();

			// The description uses a taller 1.38 line height, is centered, and is read-only and
			// not selectable; its height is pinned to the measured text the same way as the
			// additional info.
			var paragraphStyle = new AppKit.NSMutableParagraphStyle { LineHeightMultiple = 1.38f };

			Description.DefaultParagraphStyle = paragraphStyle;

			Description.TextStorage.MutableString.SetString (new Foundation.NSString (string.Empty));
			Description.TextStorage.Append (model.Description);
			Description.TextStorage.AddAttribute (AppKit.NSStringAttributeKey.ParagraphStyle, paragraphStyle, new Foundation.NSRange (0, Description.TextStorage.Length));
			Description.TextStorage.SetAlignment (AppKit.NSTextAlignment.Center, new Foundation.NSRange (0, Description.TextStorage.MutableString.Length));
			Description.Editable = false;
			Description.Selectable = false;

			var lineSize = Description.AttributedString.SizeForWidth ((float)Description.Frame.Size.Width, float.MaxValue);
			Description.EnclosingScrollView.HeightAnchor.ConstraintEqualToConstant (lineSize.Height).Active = true;
		}

		[Foundation.Outlet]
		AppKit.NSImageView Icon { get; set; }

		[Foundation.Outlet]
		AppKit.NSTextView Description { get; set; }

		[Foundation.Outlet]
		AppKit.NSStackView Dependencies { get; set; }

		[Foundation.Outlet]
		AppKit.NSTextField DependenciesHeaderLabel { get; set; }

		[Foundation.Outlet]
		AppKit.NSStackView VersionedDependencies { get; set; }

		[Foundation.Outlet]
		AppKit.NSTextView AdditionalInfo { get; set; }

		[Foundation.Outlet]
		AppKit.NSButton Button { get; set; }

		[Foundation.Outlet]
		AppKit.NSTextField DownloadSize { get; set; }

		[Foundation.Outlet]
		AppKit.NSTextView LicenseWarning { get; set; }

		[Foundation.Outlet]
		AppKit.NSStackView IconContainer { get; set; }

		[Foundation.Outlet]
		AppKit.NSStackView DescriptionContainer { get; set; }

		[Foundation.Outlet]
		AppKit.NSStackView DependenciesContainer { get; set; }

		[Foundation.Outlet]
		AppKit.NSStackView VersionedDependenciesContainer { get; set; }

		[Foundation.Outlet]
		AppKit.NSStackView AdditionalInfoContainer { get; set; }

		[Foundation.Outlet]
		AppKit.NSStackView ButtonContainer { get; set; }

		[Foundation.Outlet]
		AppKit.NSBox DownloadSizeContainer { get; set; }

		[Foundation.Outlet]
		AppKit.NSBox LicenseWarningContainer { get; set; }

		/// <summary>
		/// Disposes each outlet and clears it so later null checks skip it.
		/// </summary>
		void ReleaseDesignerOutlets ()
		{
			if (Icon != null) {
				Icon.Dispose ();
				Icon = null;
			}

			if (Description != null) {
				Description.Dispose ();
				Description = null;
			}

			if (Dependencies != null) {
				Dependencies.Dispose ();
				Dependencies = null;
			}

			if (DependenciesHeaderLabel != null) {
				DependenciesHeaderLabel.Dispose ();
				DependenciesHeaderLabel = null;
			}

			if (VersionedDependencies != null) {
				VersionedDependencies.Dispose ();
				VersionedDependencies = null;
			}

			if (AdditionalInfo != null) {
				AdditionalInfo.Dispose ();
				AdditionalInfo = null;
			}

			if (Button != null) {
				Button.Dispose ();
				Button = null;
			}

			if (DownloadSize != null) {
				DownloadSize.Dispose ();
				DownloadSize = null;
			}

			if (LicenseWarning != null) {
				LicenseWarning.Dispose ();
				LicenseWarning = null;
			}

			if (IconContainer != null) {
				IconContainer.Dispose ();
				IconContainer = null;
			}

			if (DescriptionContainer != null) {
				DescriptionContainer.Dispose ();
				DescriptionContainer = null;
			}

			if (DependenciesContainer != null) {
				DependenciesContainer.Dispose ();
				DependenciesContainer = null;
			}

			if (VersionedDependenciesContainer != null) {
				VersionedDependenciesContainer.Dispose ();
				VersionedDependenciesContainer = null;
			}

			if (AdditionalInfoContainer != null) {
				AdditionalInfoContainer.Dispose ();
				AdditionalInfoContainer = null;
			}

			if (ButtonContainer != null) {
				ButtonContainer.Dispose ();
				ButtonContainer = null;
			}

			if (DownloadSizeContainer != null) {
				DownloadSizeContainer.Dispose ();
				DownloadSizeContainer = null;
			}

			if (LicenseWarningContainer != null) {
				LicenseWarningContainer.Dispose ();
				LicenseWarningContainer = null;
			}
		}

		/// <summary>
		/// Turns one dependency item into a checkbox row state: label, status text, whether it is
		/// enabled or checked. It also writes the item's SelectedForInstallation as a side effect.
		/// </summary>
		public class ProductDependencyModel {
			public ProductDependencyModel (ISoftwareItem dependency, bool shouldDisableDependencies, ProductDetailsController parent)
			{
				SoftwareItem = dependency;
				Name = SoftwareItem.Name;

				IsChecked = SoftwareItem.SelectedForInstallation;
				// For ASDK, exactly one of the four IsInstalled/NeedsInstall branches runs. A
				// missing SDK that needs install is forced on and locked, while an installed one
				// needing install stays user-editable and shows "Update to" and the version.
				if (SoftwareItem.GenericName == "ASDK") {
					if (SoftwareItem.IsInstalled && SoftwareItem.NeedsInstall) {
						IsEnabled = true;
						State = String.Format (Mono.Unix.Catalog.GetString ("Update to {0}"), SoftwareItem.VersionFull ?? SoftwareItem.VersionShort);
					}
					if (!SoftwareItem.IsInstalled && SoftwareItem.NeedsInstall) {
						// mark checked for download and install
						IsEnabled = false;
						IsChecked = true;
						SetSelectedForInstallation (true);
						// download size
						State = SoftwareItem.DownloadSize == 0 ? string.Empty : Utilities.FormatSize (SoftwareItem.DownloadSize);
					}
					if (SoftwareItem.IsInstalled && !SoftwareItem.NeedsInstall) {
						// disable it
						IsEnabled = false;
						IsChecked = true;
						State = SoftwareItem.VersionFull ?? SoftwareItem.VersionShort;
					}
					if (!SoftwareItem.IsInstalled && !SoftwareItem.NeedsInstall) {
						// disable it
						IsEnabled = false;
						IsChecked = false;
						State = string.Empty;
					}
					// The ASDK item must be an AndroidSoftwareItem or this cast throws
					// InvalidCastException; its UserInteractionRequired decides the parent's SDK
					// location button.
					var androidSoftwareItem = (AndroidSoftwareItem)SoftwareItem;
					parent.ShouldEnableSDKLocationButton = androidSoftwareItem.UserInteractionRequired;
				} else {
					// Other dependencies follow the same table, except that a missing item needing
					// install stays enabled and keeps the checked state taken from its current
					// selection.
					if (!SoftwareItem.IsInstalled) {
						if (SoftwareItem.NeedsInstall) {
							IsEnabled = true;
							State = SoftwareItem.DownloadSize == 0 ? string.Empty : Utilities.FormatSize (SoftwareItem.DownloadSize);
						} else {
							IsChecked = false;
							IsEnabled = false;
							State = string.Empty;
						}
					} else {
						if (SoftwareItem.NeedsInstall) {
							IsEnabled = true;
							State = String.Format (Mono.Unix.Catalog.GetString ("Update to {0}"), SoftwareItem.VersionFull ?? SoftwareItem.VersionShort);
						} else {
							IsEnabled = false;
							IsChecked = true;
							State = SoftwareItem.VersionFull ?? SoftwareItem.VersionShort;
						}
					}
				}

				// Final selection rule: disabled dependencies are deselected and shown unchecked
				// if they still need install. Otherwise the item stays selected only if it was
				// selected and still needs install. For example, an installed, up-to-date item
				// shows checked but is set to not selected.
				if (shouldDisableDependencies) {
					IsEnabled = false;
					if (SoftwareItem.NeedsInstall) {
						IsChecked = false;
					}
					SetSelectedForInstallation (false);
				} else {
					SetSelectedForInstallation (SoftwareItem.SelectedForInstallation && SoftwareItem.NeedsInstall);
				}
			}

			public string Name { get; set; }
			public string State { get; set; }
			public bool IsEnabled { get; set; }
			public bool IsChecked { get; set; }

			public ISoftwareItem SoftwareItem { get; private set; }

			/// <summary>
			/// Writes the selection on the item, then calls
			/// Utilities.UpdateComponentsInstallationState with that item each time.
			/// </summary>
			public void SetSelectedForInstallation (bool value)
			{
				SoftwareItem.SelectedForInstallation = value;
				Utilities.UpdateComponentsInstallationState (SoftwareItem);
			}
		}

		/// <summary>
		/// Holds the display data for one product; IconFileName, Description, AdditionalInfo and
		/// License are filled statically, and the rest are filled per controller.
		/// </summary>
		public class ProductDetailsModel {
			public ProductDetailsModel ()
			{
			}

			public ISoftwareItem SoftwareItem { get; set; }
			public string IconFileName { get; set; }
			public Foundation.NSMutableAttributedString Description { get; set; }
			public Foundation.NSMutableAttributedString AdditionalInfo { get; set; }
			public List<ProductDependencyModel> Dependencies { get; set; }
			public List<VersionedProductDependencyModel> VersionedDependencies { get; set; }
			public string ButtonText { get; set; }
			public string Size { get; set; }
			public Foundation.NSMutableAttributedString License { get; set; }

			/// <summary>
			/// Each call replaces Dependencies with new models, whose constructors write the
			/// selection of each dependency item again.
			/// </summary>
			public void ReadDependenciesFromSoftwareItem (bool shouldDisableDependencies, ProductDetailsController parent)
			{
				// in order of selection, ensure SDK is last.
				var allDependencies = new HashSet<ISoftwareItem> ();
				// The HashSet drops duplicates reached through more than one path. The filter
				// drops the product itself and any item that is not selectable.
				Utilities.GatherAllDependencies (SoftwareItem, allDependencies);
				Dependencies = allDependencies
					.Where (dep => dep.GenericName != SoftwareItem.GenericName && dep.IsSelectable)
					.Select (
						dep => new ProductDependencyModel (dep, shouldDisableDependencies, parent)
					).ToList ();

				// List.Sort is not stable, so items with equal rank may change order. For example,
				// {ASDK, HAXM, other, MacJDK} sorts to MacJDK, HAXM, other, ASDK.
				Dependencies.Sort (ProductDepModelComparison);
			}

			/// <summary>
			/// Ranks dependencies for display: MacJDK 0, HAXM 1, any other name 2, ASDK 3.
			/// </summary>
			static int GetUIOrder (ISoftwareItem asdkDependencySI) 
			{
				switch (asdkDependencySI.GenericName) {
				case "MacJDK":
					return 0;
				case "HAXM":
					return 1;
				case "ASDK":
					return 3;
				default:
					return 2;
				}
			}

			/// <summary>
			/// The ranks are only 0 to 3, so subtracting them cannot overflow and the sign gives
			/// the order.
			/// </summary>
			static Comparison<ISoftwareItem> ASDKDepsComparison = (x, y) => GetUIOrder (x) - GetUIOrder (y);

			static Comparison<ProductDependencyModel> ProductDepModelComparison = (x, y) => ASDKDepsComparison (x.SoftwareItem, y.SoftwareItem);
		}

		/// <summary>
		/// Holds a dependency name, its selectable versions and the index of the version chosen by
		/// default.
		/// </summary>
		public class VersionedProductDependencyModel {
			public VersionedProductDependencyModel ()
			{
			}

			public string Name { get; set; }
			public List<string> Versions { get; set; }
			public int DefaultVersionIndex { get; set; }
		}
	}
}
