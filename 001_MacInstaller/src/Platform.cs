/*
 * Holds process-wide installer settings as static members: the delegate that maps an interaction
 * state to its UI, the post-install handlers, and the product name, which reads "Unnamed Product"
 * when it is null or empty. Handlers.GetInteractionUI fits that delegate's signature; it builds an
 * Android SDK selection controller for interaction id 1 and returns null for any other id.
 */
using System;

using AppKit;

using MonoDevelop.Core.Web;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;
using static Xamarin.Web.Installer.Installer.AndroidSoftwareItem;

namespace MacInstaller {
	public static class Platform
	{
		static string productName;
		
		public static Func<IUserInteractionState, InteractionUI> GetInteractionUI { get; set; }
		public static Action<ISoftwareItem> PostInstallationTasksSetupHandler { get; set; }
		public static Action<ISoftwareItem> PostInstallationTasksCleanupHandler { get ; set; }

		public static string ProductName {
			get {
				if (String.IsNullOrEmpty (productName)) {
					return "Unnamed Product";
				}

				return productName;
			}
			set {
				productName = value;
			}
		}

		public static void Init ()
		{
			WebService.Initialize();
		}
	}

	static class Handlers
	{
		public static InteractionUI GetInteractionUI (IUserInteractionState state)
		{
			if (state == null) {
				return null;
			}
			
			// Each call builds a new controller and view.
			switch (state.InteractionId) {
				case 1:
					return new InteractionUI () {
						Control      = new AndroidSdkSelectionInteractionController (state),
						Title        = "Android SDK installation",
						Subtitle     = "Select Android SDK location below"
					};

				default:
					return null;
			}
		}
	}
}
