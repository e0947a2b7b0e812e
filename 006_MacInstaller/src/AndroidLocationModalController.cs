/*
 * Lets the user pick where the Android SDK comes from: download and install it into a folder, or
 * reuse an SDK already on disk. It reads and changes the first AndroidSelectSdkInteraction in
 * InstallationState. Each radio button, pop-up and Browse action routes a path into
 * SelectInstallLocation or SelectExistingLocation. Those methods check the path against the
 * interaction's AvailableSdks list, running discovery when the path is not listed. SelectSdk then
 * marks a single SDK as Selected and recomputes its download size. Done commits the choice back to
 * the AndroidSoftwareItem, and Cancel reapplies the last committed path.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;
using Mono.Unix;

using Xamarin.Installer.AndroidSDK;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;
using MacInstaller;

namespace MacInstaller {
	/// <summary>
	/// Registered under this name so the AndroidLocationModal XIB can bind this controller, its
	/// outlets and its actions.
	/// </summary>
	[Register ("AndroidLocationModalController")]
	public class AndroidLocationModalController : NSViewController {
		
		/// <summary>
		/// These suffixes are appended to SDK paths for display in the pop-ups. The Cleanup methods
		/// apply RemovePostfix with these same constants before a title is compared with an
		/// AvailableSdks path.
		/// </summary>
		static readonly string RECOMMENDED_POSTFIX = Catalog.GetString (" (Recommended)");
		static readonly string DETECTED_POSTFIX = Catalog.GetString (" (Detected)");
		static readonly string INVALID_POSTFIX = Catalog.GetString (" (Invalid)");
		/// <summary>
		/// Shown in DownloadSizeLabel by UpdateSizeOrState when the existing-location pop-up title
		/// carries INVALID_POSTFIX.
		/// </summary>
		static readonly string SELECTED_LOCATION_IS_INVALID = Catalog.GetString ("Selected location is not valid");
		/// <summary>
		/// Snapshot of the last committed choice. AwakeFromNib seeds it with the default SDK,
		/// BtnDoneAction updates it, and BtnCancelAction replays it.
		/// </summary>
		string previousSelectedSdkPath;
		bool previouslyExistingLocationWasSelected;
		/// <summary>
		/// Set by the two Select*Location methods to record which radio side resolved last.
		/// BtnDoneAction copies it into the snapshot.
		/// </summary>
		bool currentlyExistingLocationIsSelected;
		/// <summary>
		/// The first AndroidSelectSdkInteraction registered in InstallationState, or null if there
		/// is none. Only SelectSdk checks it for null.
		/// </summary>
		AndroidSoftwareItem.AndroidSelectSdkInteraction interaction;

		/// <summary>
		/// Done is raised by BtnDoneAction after the choice is committed. Cancel is raised by
		/// BtnCancelAction after the previous choice is restored.
		/// </summary>
		public event EventHandler Cancel;
		public event EventHandler Done;

		#region Constructors

		// Called when created from unmanaged code
		public AndroidLocationModalController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public AndroidLocationModalController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		// Call to load from the XIB/NIB file
		public AndroidLocationModalController () : base ("AndroidLocationModal", NSBundle.MainBundle)
		{
			Initialize ();
		}
		
		// Prep the view from a selected AndroidSoftwareItem.
		public AndroidLocationModalController (AndroidSoftwareItem androidSI) : this ()
		{
			AndroidSI = androidSI;
			// This runs after this() has loaded the AndroidLocationModal nib, so the interaction
			// is looked up only here.
			interaction = InstallationState.Instance.UserInteractions.OfType<AndroidSoftwareItem.AndroidSelectSdkInteraction> ().FirstOrDefault ();
		}

		public AndroidSoftwareItem AndroidSI { get; set; }

		// Shared initialization code
		void Initialize ()
		{
		}

		#endregion

		// Strongly typed view accessor
		public new AndroidLocationModal View {
			get {
				// The nib's root view is an AndroidLocationModal, so base.View is cast to expose
				// it with that type.
				return (AndroidLocationModal)base.View;
			}
		}

		/// <summary>
		/// Called when loaded from XIB.
		/// </summary>
		public override void AwakeFromNib ()
		{
			// Automatic enabling is turned off so that disabling item 0 below stays in effect
			// instead of being overridden by menu validation.
			PopInstallHere.AutoEnablesItems = false;
			PopLocatedHere.RemoveAllItems ();
			PopInstallHere.RemoveAllItems ();

			// The default SDK's path, tagged as recommended, always becomes the first item of the
			// install pop-up. Its plain path is also the initial snapshot.
			PopInstallHere.InsertItem (interaction.AvailableSdks.First (item => item.IsDefault).Path + RECOMMENDED_POSTFIX, 0);
			previousSelectedSdkPath = interaction.AvailableSdks.First (item => item.IsDefault).Path;

			// An SDK with a major version above 0 is treated as found on disk. With none like
			// that, only the install option is usable.
			if (interaction.AvailableSdks.Any (item => item.Version.Major > 0)) {
				RadioInstallHere.State = NSCellStateValue.Off;
				RadioLocatedHere.State = NSCellStateValue.On;

				for (var i = 0; i < interaction.AvailableSdks.Count; i++) {
					//show just the valid sdks.
					if (interaction.AvailableSdks [i].Version.Major > 0) {
						// Each appended item goes at index ItemCount, so the pop-up keeps the
						// order of AvailableSdks.
						PopLocatedHere.InsertItem (interaction.AvailableSdks [i].Path + DETECTED_POSTFIX, PopLocatedHere.ItemCount);
					}
				}
				
				//select the first item
				PopLocatedHere.SelectItem (0);
				// Runs the existing-location check for the first item. A detected title carries no
				// INVALID_POSTFIX, so Done stays enabled.
				UpdateSizeOrState (false);
				previouslyExistingLocationWasSelected = true;

				// When the default SDK itself is installed, there is nothing to download there.
				// The install option is disabled and the default is used as an existing SDK.
				if (interaction.AvailableSdks.First (item => item.IsDefault).Version.Major > 0) {
					PopInstallHere.ItemAtIndex (0).Enabled = false;
					RadioInstallHere.Enabled = false;
					SelectExistingLocation (previousSelectedSdkPath);
				} else {
					SelectInstallLocation (previousSelectedSdkPath);
				}
			} else {
				// Nothing valid was detected, so the existing-location radio is disabled and the
				// download size for the selected SDK is shown.
				RadioInstallHere.State = NSCellStateValue.On;
				RadioLocatedHere.State = NSCellStateValue.Off;
				previouslyExistingLocationWasSelected = false;
				RadioLocatedHere.Enabled = false;
				UpdateSizeOrState (true);
				SelectInstallLocation (previousSelectedSdkPath);
			}

			RadioInstallHere.Title = Catalog.GetString ("Download Android SDK and install it here:");
			RadioLocatedHere.Title = Catalog.GetString ("Use existing Android SDK located here:");
			BtnBrowseInstall.Title = Catalog.GetString ("Browse…");
			BtnBrowseLocated.Title = Catalog.GetString ("Browse…");
			BtnCancel.Title = Catalog.GetString ("Cancel");
			BtnDone.Title = Catalog.GetString ("Select");

			// The handlers are attached only after the pop-ups are filled, so the inserts above do
			// not trigger selection.
			PopInstallHere.Activated += PopInstallHere_Activated;
			PopLocatedHere.Activated += PopLocatedHere_Activated;
		}

		public override void ViewDidAppear ()
		{
			base.ViewDidAppear ();
			// force the Done button to be the default, and respond to return key
			BtnDone.BecomeFirstResponder ();
			// A key equivalent of carriage return makes Return press Select. The style mask then
			// has its Resizable bit cleared.
			BtnDone.KeyEquivalent = "\r";
			//Make the window non-resizable
			View.Window.StyleMask &= ~NSWindowStyle.Resizable;
		}

		/// <summary>
		/// With true, it shows the selected SDK's download size and enables Done. With false, it
		/// validates the existing-location title, and an INVALID_POSTFIX there disables Done.
		/// </summary>
		void UpdateSizeOrState (bool showDownloadSize)
		{
			if (showDownloadSize) {
				UpdateUI (interaction.AvailableSdks.FirstOrDefault (item => item.Selected), true);
				BtnDone.Enabled = true;
			} else {
				// This checks the displayed title, so a path tagged invalid by
				// SelectExistingLocation blocks Select until another path is chosen.
				if (PopLocatedHere.Title.Contains (INVALID_POSTFIX)) {
					DownloadSizeLabel.StringValue = SELECTED_LOCATION_IS_INVALID;
					BtnDone.Enabled = false;
				} else {
					DownloadSizeLabel.StringValue = string.Empty;
					BtnDone.Enabled = true;
				}
			}
		}

		[Action ("RadioInstallHereAction:")]
		void RadioInstallHereAction(NSObject sender) {
			RadioLocatedHere.State = NSCellStateValue.Off;
			// The pop-up title is stripped of its suffix so the bare path can be matched against
			// AvailableSdks.
			SelectInstallLocation (CleanupDownloadLocationTitle (PopInstallHere.Title));
		}

		[Action ("RadioLocatedHereAction:")]
		void RadioLocatedHereAction(NSObject sender) {
			RadioInstallHere.State = NSCellStateValue.Off;
			// The title is stripped of both the detected and the invalid suffix before the
			// existing-location logic runs.
			SelectExistingLocation (CleanupExistingLocationTitle(PopLocatedHere.Title));
		}

		/// <summary>
		/// Resolves a download target in this order. A path already listed as a valid detected SDK
		/// is handed to SelectExistingLocation. A known path is selected with its size shown. An
		/// unknown path is discovered: with major version 0 it becomes a new install target, and a
		/// real SDK is again handed to SelectExistingLocation.
		/// </summary>
		void SelectInstallLocation (string path)
		{
			RadioInstallHere.State = NSCellStateValue.On;
			RadioLocatedHere.State = NSCellStateValue.Off;

			// Check if already in detected location.
			if (PopLocatedHere.Items ().Where (item => !item.Title.Contains (INVALID_POSTFIX)).Any (item => CleanupExistingLocationTitle (item.Title).Equals (path))) {
				SelectExistingLocation (path);
				return;
			}

			// The path is known from AvailableSdks, so it is selected with the download size
			// shown, and the install pop-up is moved to the matching entry.
			if (interaction.AvailableSdks.Any (item => item.Path.Equals (path))) {
				// Found the sdk at the selected location
				SelectSdk (interaction.AvailableSdks.IndexOf (interaction.AvailableSdks.First (item => item.Path.Equals (path))), true);
				// Update the Download Location title & index.
				PopInstallHere.SelectItem (PopInstallHere.Items ().ToList ().FindIndex (item => CleanupDownloadLocationTitle (item.Title).Equals (path)));
				BtnDone.Enabled = true;
				currentlyExistingLocationIsSelected = false;
			} else {
				var instance = DiscoverSdkAtPath (path);
				if (instance == null) {
					// DiscoverSdkAtPath returns null when discovery registers nothing for the
					// path, and this exception then propagates to the action that called this
					// method.
					throw new Exception ("Android SDK not found in provided location");
				}
				// Major version 0 means no installed SDK was found there, so the folder is usable
				// as a fresh install target. It is added to AvailableSdks only once.
				if (instance.Version.Major == 0) {
					// Set title to the selected path
					PopInstallHere.Title = path;
					BtnDone.Enabled = true;

					if (!interaction.AvailableSdks.Any (item => item.Path.Equals (path))) {
						interaction.AvailableSdks.Add (instance);
					}

					SelectSdk (interaction.AvailableSdks.IndexOf (interaction.AvailableSdks.First (item => item.Path.Equals (path))), true);
					RadioInstallHere.Enabled = true;
					currentlyExistingLocationIsSelected = false;
				} else {
					// This case can only be arising in the second iteration with a valid sdk at driven path. Need to add the sdk in the sharedlist.
					SelectExistingLocation (path);
					return;
				}
			}
		}

		[Action ("BtnBrowseInstallAction:")]
		void BtnBrowseInstallAction (NSObject sender)
		{
			// A null or blank result means the panel was dismissed, and the current selection is
			// left unchanged.
			var newPath = PickFolder ();
			if (string.IsNullOrWhiteSpace (newPath)) {
				return;
			}
			SelectInstallLocation (newPath);
		}

		/// <summary>
		/// Shows a modal folder chooser that starts in the user's home folder and allows creating
		/// folders. It returns the full path of the first non-null URL.
		/// </summary>
		string PickFolder ()
		{
			var pickerDialog = new NSOpenPanel () {
				CanChooseFiles = false,
				CanChooseDirectories = true,
				CanCreateDirectories = true,
				AllowsMultipleSelection = false,
				DirectoryUrl = new NSUrl (Environment.GetFolderPath (Environment.SpecialFolder.Personal), true)
			};

			pickerDialog.Center ();
			var result = pickerDialog.RunModal ();
			// A RunModal result other than OK means the panel was dismissed without a choice. In
			// that case null is returned, and both browse handlers treat null as no change.
			if (result != (int) NSModalResponse.OK || pickerDialog.Urls == null || pickerDialog.Urls.Length == 0) {
				return null;
			}

			NSUrl url = null;
			foreach (var u in pickerDialog.Urls) {
				if (u == null) {
					continue;
				}
				url = u;
				break;
			}

			if (url == null) {
				return null;
			}


			string destination = Path.GetFullPath (url.AbsoluteUrl.Path);

			// A folder that is missing by now is created, so discovery and installation get a real
			// directory.
			if (!Directory.Exists (destination)) {
				Directory.CreateDirectory (destination);
			}

			return destination;
		}

		/// <summary>
		/// Runs the installer's discovery for this single path, then fetches the instance it
		/// registered there. The result may be null.
		/// </summary>
		AndroidSdkInstance DiscoverSdkAtPath (string path)
		{
			interaction.Installer.Discover (interaction.MainSDKVersion, new List<string> () { path }, null);
			return interaction.Installer.FindInstance (path);
		}

		/// <summary>
		/// Undoes the display suffix added in AwakeFromNib so that install pop-up titles compare
		/// equal to SDK paths.
		/// </summary>
		string CleanupDownloadLocationTitle (string path)
		{
			return path.RemovePostfix (RECOMMENDED_POSTFIX);
		}

		/// <summary>
		/// Both suffixes are stripped, so a title such as a path plus " (Invalid)" maps back to
		/// that bare path.
		/// </summary>
		string CleanupExistingLocationTitle (string path)
		{
			return path.RemovePostfix (DETECTED_POSTFIX).RemovePostfix (INVALID_POSTFIX);
		}

		/// <summary>
		/// Selects an SDK that is already on disk. A known path is selected and shown, with an
		/// INVALID_POSTFIX when its major version is 0. An unknown path is discovered first. If
		/// that fails or finds version 0, the path is dropped from AvailableSdks and shown as
		/// invalid. Otherwise it is shown plainly, added once, and selected.
		/// </summary>
		void SelectExistingLocation (string path)
		{
			RadioInstallHere.State = NSCellStateValue.Off;
			RadioLocatedHere.State = NSCellStateValue.On;

			// showDownloadSize is false on this side, so UpdateSizeOrState validates the title
			// instead of showing a size.
			if (interaction.AvailableSdks.Any (item => item.Path.Equals (path))) {
				// Found the sdk at the selected location
				int index = interaction.AvailableSdks.IndexOf (interaction.AvailableSdks.First( item => item.Path.Equals(path)));
				AndroidSdkInstance instance = interaction.AvailableSdks [index];
				SelectSdk (index, false);

				// Update the Selected Location Index
				if (PopLocatedHere.Items ().Any (item => CleanupExistingLocationTitle (item.Title).Equals (path))) {
					PopLocatedHere.SelectItem (PopLocatedHere.Items ().ToList ().FindIndex (item => CleanupExistingLocationTitle (item.Title).Equals (path)));
				} else {
					//Add INVALID Tag
					if (instance.Version.Major == 0) {
						// A listed path with major version 0 is tagged invalid, so the
						// UpdateSizeOrState call below disables Select.
						PopLocatedHere.Title = path + INVALID_POSTFIX;
					} else {
						PopLocatedHere.Title = path;
					}
				}
				currentlyExistingLocationIsSelected = true;
				UpdateSizeOrState (false);
			} else {
				// The sdk was not found in shared list try discovering the sdk.
				var instance = DiscoverSdkAtPath (path);
				// Discovery failed or found no installed SDK, so the path is shown as invalid.
				// UpdateSizeOrState then disables Select.
				if (instance == null || instance.Version.Major == 0) {
					//Remove the sdk from the shared list as well
					interaction.AvailableSdks.Remove (interaction.AvailableSdks.First (item => item.Path.Equals (path)));

					//Add INVALID Tag
					if (PopLocatedHere.ItemCount > 0) {
						PopLocatedHere.Title = path + INVALID_POSTFIX;
					} else {
						PopLocatedHere.InsertItem (path + INVALID_POSTFIX, 0);
					}
					UpdateSizeOrState (false);
					RadioLocatedHere.Enabled = true;
					return;
				}
				//Clean the INVALID Tag
				if (PopLocatedHere.ItemCount > 0) {
					PopLocatedHere.Title = path;
				} else {
					PopLocatedHere.InsertItem (path, 0);
				}
				// The title is validated before the SDK is added and selected, so Select becomes
				// enabled as soon as the plain path is shown.
				UpdateSizeOrState (false);
				if (!interaction.AvailableSdks.Any (item => item.Path.Equals (path))) {
					interaction.AvailableSdks.Add (instance);
				}
				SelectSdk (interaction.AvailableSdks.IndexOf (interaction.AvailableSdks.First (item => item.Path.Equals (path))), false);
				currentlyExistingLocationIsSelected = true;
			}
			RadioLocatedHere.Enabled = true;
		}

		[Action ("BtnBrowseLocatedAction:")]
		void BtnBrowseLocatedAction (NSObject sender)
		{
			var newPath = PickFolder ();
			if (string.IsNullOrWhiteSpace (newPath)) {
				return;
			}
			SelectExistingLocation (newPath);
		}

		/// <summary>
		/// Makes the SDK at idx the only Selected entry and sets UseDefaultSdkLocation and Proceed
		/// on the interaction. It then refines the choice and updates the label. An out-of-range
		/// index or missing interaction leaves everything unchanged.
		/// </summary>
		void SelectSdk (int idx, bool showDownloadSize = false)
		{
			if (idx < 0 || interaction == null || interaction.AvailableSdks == null || idx >= interaction.AvailableSdks.Count)
				return;

			var item = interaction.AvailableSdks [idx];

			// A null entry in the list means the default location is used instead of a specific
			// SDK.
			if (item == null) {
				interaction.UseDefaultSdkLocation = true;
				interaction.Proceed = true;
			} else {
				item.Selected = true;
				interaction.UseDefaultSdkLocation = false;
				interaction.Proceed = true;

				foreach (var sdk in interaction.AvailableSdks) {
					if (sdk == null || sdk == item)
						continue;
					sdk.Selected = false;
				}
			}

			// RefineSelectedSDK is an async method, so its task is blocked on here and the size
			// lookups run on the calling thread. Each lookup is also awaited with
			// ConfigureAwait(false), so the method continues off the UI thread. That makes this
			// call block until the picked SDK's download size (with none picked, every available
			// SDK's) has been computed.
			item = RefineSelectedSDK (item).GetAwaiter ().GetResult ();
			UpdateUI (item, showDownloadSize);

			if (interaction != null && interaction.AvailableSdks != null) {
				// Proceed ends up true only if some SDK is still Selected after refining.
				// BtnDoneAction checks Proceed before committing.
				interaction.Proceed = interaction.AvailableSdks.Any (instance => instance != null && instance.Selected);
			}
		}

		/// <summary>
		/// Computes download sizes and returns the SDK to use. Offline, sizes are skipped and a
		/// null argument falls back to the first official SDK. Online, with no argument, each
		/// non-null SDK is measured. The first one measured starts as best, and a later Selected
		/// SDK replaces it only when smaller. For example, A unselected at 500 and B selected at
		/// 300 give B. The result falls back to an official SDK, then to the first list entry.
		/// </summary>
		async Task<AndroidSdkInstance> RefineSelectedSDK (AndroidSdkInstance sdk = null, bool initial = false)
		{
			if (Installer.IsOffline) {
				if (sdk == null) {
					sdk = interaction.AvailableSdks.FirstOrDefault (instance => instance != null && instance.IsOfficial);
				}
				return sdk;
			}

			ulong best = 0;
			AndroidSdkInstance bestInstance = null;

			foreach (var candidate in interaction.AvailableSdks) {
				if (candidate == null)
					continue;
				// If a non-null sdk is passed in, it alone is compared, so the user's pick and the
				// Selected flags SelectSdk has just set stay as they are.
				if (sdk != null && candidate != sdk)
					continue;
				var size = await Task.Factory.StartNew<ulong> (() => candidate.GetDownloadSize (interaction.Installer, interaction.InstallationSet)).ConfigureAwait (false);
				// For a non-null sdk, only that SDK is measured, so it always becomes bestInstance
				// and takes its own size.
				if (bestInstance == null || (candidate.Selected && best > size)) {
					bestInstance = candidate;
					best = size;
				}
			}

			if (sdk != null && sdk != bestInstance) {
				sdk.DownloadSize = best;
				sdk = bestInstance;
			}

			if (sdk != null) {
				sdk.DownloadSize = best;
			}

			// With initial set, the Selected flags are rewritten so that only the returned SDK is
			// marked.
			if (initial) {
				foreach (var candidate in interaction.AvailableSdks) {
					if (candidate == null)
						continue;
					candidate.Selected = (candidate == sdk);
				}
			}

			if (sdk == null) {
				sdk = interaction.AvailableSdks.FirstOrDefault (instance => instance != null && instance.IsOfficial);
			}

			if (sdk == null) {
				sdk = interaction.AvailableSdks.FirstOrDefault ();
			}
			return sdk;
		}


		/// <summary>
		/// Updates the label only when asked to. The size is computed again through
		/// GetDownloadSizeAsync, apart from the DownloadSize value that RefineSelectedSDK stores.
		/// </summary>
		async void UpdateUI (AndroidSdkInstance sdk = null, bool showDownloadSize = false)
		{
			if (showDownloadSize) {
				var downloadText = Catalog.GetString ("Download size for this location: {0}");
				var bytes = await GetDownloadSizeAsync (sdk);
				var size = Utilities.FormatSize (bytes);
				DownloadSizeLabel.StringValue = String.Format (downloadText, size);
			}
		}

		async Task<ulong> GetDownloadSizeAsync (AndroidSdkInstance instance)
		{
			if (instance == null)
				return 0;

			// GetDownloadSize runs on a pool task, and a null instance is reported as 0 bytes.
			return await Task.Factory.StartNew<ulong> (() => instance.GetDownloadSize (interaction.Installer, interaction.InstallationSet)).ConfigureAwait (false);
		}

		void PopInstallHere_Activated (object sender, EventArgs e)
		{
			// Picking an install pop-up entry runs the same path as the install radio button.
			SelectInstallLocation (CleanupDownloadLocationTitle (PopInstallHere.Title));
		}

		void PopLocatedHere_Activated (object sender, EventArgs e)
		{
			// Picking a located pop-up entry runs the same path as the located radio button.
			SelectExistingLocation (CleanupExistingLocationTitle (PopLocatedHere.Title));
		}

		[Action ("BtnDoneAction:")]
		void BtnDoneAction (NSObject sender)
		{
			// Nothing happens unless SelectSdk left an SDK Selected, which also guarantees First
			// finds one below.
			if (interaction.Proceed) {
				previouslyExistingLocationWasSelected = currentlyExistingLocationIsSelected;
				previousSelectedSdkPath = interaction.AvailableSdks.First (item => item.Selected).Path;
				// The item is told the interaction is complete before its download size and update
				// state are recalculated, and only then does the view hand back control.
				AndroidSI.UserInteractionComplete (interaction);
				AndroidSI.CalculateDownloadSize ();
				AndroidSI.NeedsUpdate ();
				//Hand back control to the main view
				Done (this, new EventArgs ());
			}
		}

		[Action ("BtnCancelAction:")]
		void BtnCancelAction(NSObject sender) {
			// The last committed path is reapplied through the usual selection logic, so the
			// interaction matches the snapshot again before Cancel is raised.
			if (previouslyExistingLocationWasSelected) {
				SelectExistingLocation (previousSelectedSdkPath);
			} else {
				SelectInstallLocation (previousSelectedSdkPath);
			}

			Cancel(this, new EventArgs());
		}

		/// <summary>
		/// Outlets are connected from the AndroidLocationModal XIB.
		/// </summary>
		[Outlet]
		NSButton BtnBrowseInstall { get; set; }

		[Outlet]
		NSButton BtnBrowseLocated { get; set; }

		[Outlet]
		NSButton BtnCancel { get; set; }

		[Outlet]
		NSButton BtnDone { get; set; }

		[Outlet]
		NSPopUpButton PopInstallHere { get; set; }

		[Outlet]
		NSPopUpButton PopLocatedHere { get; set; }

		[Outlet]
		NSButton RadioInstallHere { get; set; }

		[Outlet]
		NSButton RadioLocatedHere { get; set; }

		[Outlet]
		NSTextField DownloadSizeLabel { get; set; }

		/// <summary>
		/// Disposes each connected outlet and clears its reference. Outlets that are already null
		/// are skipped.
		/// </summary>
		void ReleaseDesignerOutlets ()
		{
			if (RadioInstallHere != null) {
				RadioInstallHere.Dispose ();
				RadioInstallHere = null;
			}

			if (RadioLocatedHere != null) {
				RadioLocatedHere.Dispose ();
				RadioLocatedHere = null;
			}

			if (PopInstallHere != null) {
				PopInstallHere.Dispose ();
				PopInstallHere = null;
			}

			if (PopLocatedHere != null) {
				PopLocatedHere.Dispose ();
				PopLocatedHere = null;
			}

			if (BtnBrowseInstall != null) {
				BtnBrowseInstall.Dispose ();
				BtnBrowseInstall = null;
			}

			if (BtnBrowseLocated != null) {
				BtnBrowseLocated.Dispose ();
				BtnBrowseLocated = null;
			}

			if (BtnCancel != null) {
				BtnCancel.Dispose ();
				BtnCancel = null;
			}

			if (BtnDone != null) {
				BtnDone.Dispose ();
				BtnDone = null;
			}

			if (DownloadSizeLabel != null) {
				DownloadSizeLabel.Dispose ();
				DownloadSizeLabel = null;
			}
		}
	}	
}
