/*
 * Lists the Android SDK locations that an AndroidSelectSdkInteraction offers, lets the user add a
 * folder, and records the chosen SDK on that interaction. The nested data source reads the
 * controller's sdkInstances for the row count and path text, and the nested delegate sends every
 * selection change to HandleSdkSelected. A selection marks that SDK alone as selected and sets
 * Proceed. It then fills the size and info fields from values computed on a background task.
 * Without an interaction state from the constructor, AwakeFromNib leaves the table empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using AppKit;
using CoreGraphics;
using Foundation;

using Xamarin.Installer.AndroidSDK;
using Xamarin.Installer;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;
using Xamarin.Web.Installer.Installer.AndroidSoftwareItem;
using Xamarin.Web.Installer.Installer.JavaSoftwareItem;

namespace MacInstaller
{
	[Register ("AndroidSdkSelectionInteractionController")]
	public partial class AndroidSdkSelectionInteractionController : NSViewController
	{
	    sealed class Sizes
	    {
	        public string DownloadSize;
	        public string UpdateSize;
	    }

	    sealed class SdkLocationsDataSource
	        : NSTableViewDataSource
	    {
	        AndroidSdkSelectionInteractionController owner;

	        public SdkLocationsDataSource (AndroidSdkSelectionInteractionController owner)
	        {
	            if (owner == null) {
	                throw new ArgumentNullException ("owner");
	            }

	            this.owner = owner;
	        }

	        /// <summary>
	        /// A missing or empty list gives no rows until PopulateLocations fills sdkInstances.
	        /// </summary>
	        public override nint GetRowCount (NSTableView tableView)
	        {
	            var sdkInstances = owner == null ? null : owner.sdkInstances;
	            if (sdkInstances == null || sdkInstances.Count == 0) {
	                return 0;
	            }

	            return sdkInstances.Count;
	        }

	        /// <summary>
	        /// Rows show the SDK path; an out-of-range row or a null entry gets placeholder text.
	        /// </summary>
	        public override NSObject GetObjectValue (NSTableView tableView, NSTableColumn tableColumn, nint row)
	        {
	            var sdkInstances = owner == null ? null : owner.sdkInstances;
	            if (sdkInstances == null || row < 0 || sdkInstances.Count == 0 || row >= sdkInstances.Count) {
	                return (NSString) "No Data";
	            }

	            var sdk = sdkInstances [(int)row];
	            if (sdk == null) {
	                return (NSString)"Invalid Data";
	            }

	            return (NSString)sdk.Path;
	        }
	    }

	    sealed class SdkLocationsTableDelegate
	        : NSTableViewDelegate
	    {
	        AndroidSdkSelectionInteractionController owner;

	        public SdkLocationsTableDelegate (AndroidSdkSelectionInteractionController owner)
	        {
	            if (owner == null) {
	                throw new ArgumentNullException ("owner");
	            }

	            this.owner = owner;
	        }

	        public override void SelectionDidChange (NSNotification notification)
	        {
	            owner.HandleSdkSelected (notification.Object, EventArgs.Empty);
	        }
	    }
		
		AndroidSelectSdkInteraction interaction;
		/// <summary>
		/// A null-free copy of the SDKs the table shows; its indices are the table's row numbers.
		/// </summary>
		List<AndroidSdkInstance> sdkInstances;
	    /// <summary>
	    /// Static, so each Initialize replaces it with one delegate for the controller just built;
	    /// AwakeFromNib sets element 0 as the table's delegate.
	    /// </summary>
	    static List<SdkLocationsTableDelegate> tableDelegates;

		public AndroidSdkSelectionInteractionController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public AndroidSdkSelectionInteractionController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		public AndroidSdkSelectionInteractionController() : base ("AndroidSdkSelectionInteraction", NSBundle.MainBundle)
		{
			Initialize ();
		}

		/// <summary>
		/// Handlers.GetInteractionUI builds the controller through here; a state that is not an
		/// AndroidSelectSdkInteraction throws ArgumentException.
		/// </summary>
		public AndroidSdkSelectionInteractionController (IUserInteractionState state) : this ()
		{
			if (state == null) {
				throw new ArgumentNullException ("state");
			}

			interaction = state as AndroidSelectSdkInteraction;
			if (interaction == null) {
				throw new ArgumentException ("invalid interaction state type", "state");
			}
		}

		[Outlet]
		NSButton AddNewLocation { get; set; }

		[Outlet]
		NSTextField InstalledSize { get; set; }

		[Outlet]
		NSTextField DownloadSize { get; set; }

		[Outlet]
		NSTableView SdkLocations { get; set; }

		[Outlet]
		NSTextField ShortInfo { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (AddNewLocation != null) {
				AddNewLocation.Dispose ();
				AddNewLocation = null;
			}

			if (InstalledSize != null) {
				InstalledSize.Dispose ();
				InstalledSize = null;
			}

			if (DownloadSize != null) {
				DownloadSize.Dispose ();
				DownloadSize = null;
			}

			if (SdkLocations != null) {
				SdkLocations.Dispose ();
				SdkLocations = null;
			}

			if (ShortInfo != null) {
				ShortInfo.Dispose ();
				ShortInfo = null;
			}
		}
				
		public new AndroidSdkSelectionInteraction View {
			get { return (AndroidSdkSelectionInteraction) base.View; }
		}

		void Initialize ()
		{
	        tableDelegates = new List<SdkLocationsTableDelegate> () {
	            new SdkLocationsTableDelegate (this)
	        };
		}

		public override void AwakeFromNib ()
		{
			// Outlets exist only once the nib is loaded, so the wiring happens here rather than in
			// Initialize.
			AddNewLocation.Activated += HandleAddNewLocation;

			SdkLocations.DataSource = new SdkLocationsDataSource (this);
	        SdkLocations.Delegate = tableDelegates[0];
			
			if (interaction == null) {
				return;
			}
			
			PopulateLocations (interaction.AvailableSdks);
		}

		/// <summary>
		/// Example: 0 reads "up to date" and -1 reads "unknown". Any positive amount goes through
		/// Utilities.FormatAmount and is shown as a number and a unit separated by a space.
		/// </summary>
		string FormatSize (long amount)
		{
			if (amount == 0) {
				return "up to date";
			}

			if (amount < 0) {
				return "unknown";
			}

			decimal value;
			string unit;
			Utilities.FormatAmount ((ulong)amount, out value, out unit);
			
			return String.Format ("{0} {1}", value, unit);
		}

		/// <summary>
		/// Both sizes are queried from the interaction's installer and installation set on one
		/// task, so HandleSdkSelected can await them.
		/// </summary>
		Task<Sizes> GetSizesAsync (AndroidSdkInstance sdk)
		{
	        return Task<Sizes>.Factory.StartNew (() => new Sizes {
	            DownloadSize = FormatSize ((long)sdk.GetDownloadSize (interaction.Installer, interaction.InstallationSet)),
	            UpdateSize = FormatSize ((long)sdk.GetUpdateSize (interaction.Installer, interaction.InstallationSet))
	        });
		}
		
		/// <summary>
		/// Lets the user pick or create one folder, starting in the Personal special folder, and
		/// creates it if it is missing. The installer then discovers SDKs there for the main SDK
		/// version. If it finds an instance at that path, the instance is appended to the
		/// interaction's list, the table is refreshed and the new last row is selected; otherwise
		/// nothing changes.
		/// </summary>
		void HandleAddNewLocation (object sender, EventArgs e)
		{
			var openPanel = new NSOpenPanel () {
				CanChooseFiles = false,
				CanChooseDirectories = true,
				CanCreateDirectories = true,
				AllowsMultipleSelection = false,
				DirectoryUrl = new NSUrl (Environment.GetFolderPath (Environment.SpecialFolder.Personal), true)
			};
			openPanel.Center ();
			
			if (openPanel.RunModal () != (int) NSModalResponse.OK || openPanel.Urls == null || openPanel.Urls.Length == 0) {
				return;
			}

			NSUrl first = null;
			foreach (var url in openPanel.Urls) {
				if (url == null) {
					continue;
				}

				first = url;
				break;
			}
						
			if (first == null) {
				return;
			}
			
			var path = System.IO.Path.GetFullPath (first.AbsoluteUrl.Path);
			if (!Directory.Exists (path)) {
				Directory.CreateDirectory (path);
			}
			
			interaction.Installer.Discover (interaction.MainSDKVersion, new List<string> () { path });
			var sdk = interaction.Installer.FindInstance (path);
			if (sdk == null) {
				return;
			}
			
			interaction.AvailableSdks.Add (sdk);
			PopulateLocations (interaction.AvailableSdks);
			SelectSdk (interaction.AvailableSdks.Count - 1);
		}

		/// <summary>
		/// SelectSdk records the choice before any field changes. With no row selected (-1), the
		/// fields fall back to UnknownString and sdkGoodString. Otherwise they await the computed
		/// sizes and show sdkBadString for an invalid SDK.
		/// </summary>
		async void HandleSdkSelected (object sender, EventArgs e)
		{
		    var selected = SdkLocations.SelectedRow;

		    SelectSdk ((int) selected);

			var sdk = sdkInstances == null || selected < 0 || selected >= sdkInstances.Count ? null : sdkInstances [(int)selected];
			if (sdk == null) {
				DownloadSize.StringValue = UnknownString;
				InstalledSize.StringValue = UnknownString;
				ShortInfo.StringValue = sdkGoodString;
			} else {
				var sizes = await GetSizesAsync (sdk);

				DownloadSize.StringValue = sizes.DownloadSize;
				InstalledSize.StringValue = sizes.UpdateSize;
				ShortInfo.StringValue = sdk.Valid ? sdkGoodString : sdkBadString;
			}
		}

		/// <summary>
		/// Example: with three SDKs, idx 1 leaves only sdkInstances[1] selected, clears
		/// UseDefaultSdkLocation and sets Proceed. An out-of-range index changes nothing, and a
		/// null entry sets UseDefaultSdkLocation instead.
		/// </summary>
		void SelectSdk (int idx)
		{
			if (idx < 0 || sdkInstances == null || idx >= sdkInstances.Count) {
				return;
			}

			var sdk = sdkInstances [idx];
			if (sdk == null) {
				if (interaction == null) {
					return;
				}

				interaction.UseDefaultSdkLocation = true;
				interaction.Proceed = true;
				return;
			}

			if (interaction == null) {
				return;
			}

			sdk.Selected = true;
			interaction.UseDefaultSdkLocation = false;
			interaction.Proceed = true;

			foreach (var availableSdk in interaction.AvailableSdks) {
				if (availableSdk == null || availableSdk == sdk) {
					continue;
				}

				availableSdk.Selected = false;
			}
		}

		/// <summary>
		/// A null or empty list returns after the first reload and leaves sdkInstances unchanged;
		/// otherwise row 0 is selected before the final reload.
		/// </summary>
		void PopulateLocations (List<AndroidSdkInstance> sdks)
		{
			SdkLocations.ReloadData ();

			if (sdks == null || sdks.Count == 0) {
				return;
			}

			if (sdkInstances != null) {
				sdkInstances.Clear ();
			} else {
				sdkInstances = new List<AndroidSdkInstance> ();
			}

			foreach (var sdk in sdks) {
				if (sdk == null) {
					continue;
				}

				sdkInstances.Add (sdk);
			}

			if (sdkInstances.Count > 0) {
				SdkLocations.SelectRow (0, false);
			}

			SdkLocations.ReloadData ();
		}
	}
}
