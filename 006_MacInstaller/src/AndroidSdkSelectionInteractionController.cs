/*
 * Drives the Android SDK selection page around a stored interaction state. The user can add an SDK
 * folder, which is discovered, appended and selected. Selecting marks one SDK and recomputes its
 * download size on a worker task, and the label is written back on the main thread. AwakeFromNib
 * and every later step read the interaction, so the state-taking constructor is the one that
 * supplies it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

using AppKit;
using Foundation;
using CoreGraphics;

using Xamarin.Web.Installer;
using Xamarin.Installer.AndroidSDK;

using AndroidSoftwareItem = Xamarin.Web.Installer.Installer.AndroidSoftwareItem;

namespace MacInstaller
{
	[Register ("AndroidSdkSelectionInteractionController")]
	public class AndroidSdkSelectionInteractionController : NSViewController
	{
		AndroidSoftwareItem.AndroidSelectSdkInteraction interaction = null;
		
		public AndroidSdkSelectionInteractionController (IntPtr handle)
			: base (handle)
		{
			Initialize ();
		}
		
		[Export ("initWithCoder:")]
		public AndroidSdkSelectionInteractionController (NSCoder coder)
		    : base (coder)
		{
			Initialize ();
		}
		
		public AndroidSdkSelectionInteractionController ()
		    : base ("AndroidSdkSelectionInteraction", NSBundle.MainBundle)
		{
			Initialize ();
		}
		
		/// <summary>
		/// Chains to the nib-loading constructor, then requires the generic state to be the
		/// SDK-selection interaction; null or any other type throws.
		/// </summary>
		public AndroidSdkSelectionInteractionController (Installer.IUserInteractionState state)
			: this ()
		{
			if (state == null)
				throw new ArgumentNullException ("state");
				
			interaction = state as AndroidSoftwareItem.AndroidSelectSdkInteraction;
			if (interaction == null)
				throw new ArgumentException ("invalid interaction state type", "state");
		}
		
		[Outlet]
		NSButton AddNewLocation { get; set; }
		
		[Outlet]
		NSTextField DownloadSize { get; set; }

		[Outlet]
		NSTextField SDKLocation { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (AddNewLocation != null) {
				AddNewLocation.Dispose ();
				AddNewLocation = null;
			}

			if (DownloadSize != null) {
				DownloadSize.Dispose ();
				DownloadSize = null;
			}

			if (SDKLocation != null) {
				SDKLocation.Dispose ();
				SDKLocation = null;
			}
		}
		
		public new AndroidSdkSelectionInteraction View {
			get { return (AndroidSdkSelectionInteraction) base.View; }
		}
		

		void Initialize ()
		{
		}
		
		/// <summary>
		/// With no SDK, GetDownloadSizeAsync returns 0, which FormatSize renders as up to date.
		/// </summary>
		public override void AwakeFromNib ()
		{
			AddNewLocation.Activated += HandleAddNewLocation;

			UpdateUI (null, true);
		}

		/// <summary>
		/// Runs GetDownloadSize on a thread-pool task so the UI thread stays free;
		/// ConfigureAwait(false) lets the caller resume off the main thread.
		/// </summary>
		async Task<ulong> GetDownloadSizeAsync (AndroidSdkInstance instance)
		{
			if (instance == null)
				return 0;
				
			return await Task.Factory.StartNew (() => {
				return instance.GetDownloadSize (interaction.Installer, interaction.InstallationSet, false);
			}).ConfigureAwait (false);
		}
		
		AndroidSdkInstance sizeShownFor;

		sealed class Sizes
		{
			public string DownloadSize;
			public string UpdateSize;
		}
		
		async void UpdateUI (AndroidSdkInstance sdk = null, bool initial = false)
		{
			var mainSDK = (from s in interaction.AvailableSdks
			               where s != null && s.IsOfficial
			               select s).FirstOrDefault ();
			var userSDK = (from s in interaction.AvailableSdks
			               where s != null && s.Selected
			               select s).FirstOrDefault ();
			string size;
			sizeShownFor = sdk;

			// The continuation after ConfigureAwait(false) may run off the main thread, so every
			// label write is marshalled back; a later selection's size wins over this one.
			InvokeOnMainThread (delegate {
				DownloadSize.StringValue = "Calculating...";
			});

			try {
				// The ulong is cast to long, so a value above long.MaxValue becomes negative and
				// FormatSize shows unknown.
				var downloadSize = (long) await GetDownloadSizeAsync (sdk);
				size = FormatSize (downloadSize);
			} catch (Exception ex) {
				Console.Error.WriteLine ("Exception while trying to update sizes on the UI: {0}", ex);
				Log.Error ("Exception while trying to update sizes on the UI: {0}", ex);
				// A failure still replaces Calculating... for this SDK with a readable status.
				size = "unknown (error)";
			}

			InvokeOnMainThread (delegate {
				if (sizeShownFor == sdk)
					DownloadSize.StringValue = size;
			});
			
		}

		/// <summary>
		/// Example: 0 gives up to date and -1 gives unknown; positive amounts are split into number
		/// and unit by Utilities.FormatAmount and joined with a space.
		/// </summary>
		string FormatSize (long amount)
		{
			if (amount == 0)
				return "up to date";
			
			if (amount < 0)
				return "unknown";
				
			decimal result;
			string unit;
			
			Utilities.FormatAmount ((ulong) amount, out result, out unit);
			
			return string.Format ("{0} {1}", result, unit);
		}
		
		/// <summary>
		/// The folder is created if missing before discovery; if discovery finds no instance at the
		/// path, the list stays unchanged.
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
			
			// Cancel or an empty selection leaves the SDK list unchanged.
			if (openPanel.RunModal () != (int) NSModalResponse.OK || openPanel.Urls == null || openPanel.Urls.Length == 0)
				return;
			
			NSUrl url = null;
			foreach (var u in openPanel.Urls) {
				if (u == null)
					continue;
				url = u;
				break;
			}
			
			if (url == null)
				return;
			
			// The normalised path feeds both Discover and FindInstance, so both see the same
			// string.
			var path = Path.GetFullPath (url.AbsoluteUrl.Path);
			if (!Directory.Exists (path))
				Directory.CreateDirectory (path);
			
			interaction.Installer.Discover (interaction.MainSDKVersion, new List<string> { path }, null, false);

			var sdk = interaction.Installer.FindInstance (path);
			if (sdk == null)
				return;

			interaction.AvailableSdks.Add (sdk);
			// The new SDK is last; with three entries already, it becomes index 3.
			SelectSdk (interaction.AvailableSdks.Count - 1);
		}
		
		/// <summary>
		/// Bad indexes are ignored. A null entry means the default location and leaves Selected
		/// flags alone; a real SDK is selected and every other non-null entry cleared. Both paths
		/// set Proceed and refresh the size.
		/// </summary>
		void SelectSdk (int idx)
		{
			if (idx < 0 || interaction == null || interaction.AvailableSdks == null || idx >= interaction.AvailableSdks.Count)
				return;
				
			var sdk = interaction.AvailableSdks [idx];
			
			if (sdk == null) {
				interaction.UseDefaultSdkLocation = true;
				interaction.Proceed = true;
			} else {
				sdk.Selected = true;
				interaction.UseDefaultSdkLocation = false;
				interaction.Proceed = true;

				foreach (var availableSdk in interaction.AvailableSdks) {
					if (availableSdk == null || object.ReferenceEquals (availableSdk, sdk))
						continue;
						
					availableSdk.Selected = false;
				}
			}
			
			UpdateUI (sdk);
		}
	}
}
