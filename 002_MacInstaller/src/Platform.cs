/*
 * Holds process-wide installer settings: callbacks for interaction UI and post-installation setup
 * and cleanup that callers must assign, plus a product name with a fallback. Init starts the web
 * service layer.
 */
using AppKit;
using Foundation;
using System;
using System.Timers;
using Xamarin.Web.Installer.Installer;
using Xamarin.Web.Installer;
using CoreServices;

namespace MacInstaller {
	public static class Platform {
		static string productName;

		// Mandatory initialization
		public static Func<IUserInteractionState, InteractionUI> GetInteractionUI { get; set; }
		public static Action<ISoftwareItem> PostInstallationTasksSetupHandler { get; set; }
		public static Action<ISoftwareItem> PostInstallationTasksCleanupHandler { get; set; }
		public static string ProductName {
			get { 
				// An empty value counts as unset, so assigning an empty name also yields the
				// fallback.
				if (String.IsNullOrEmpty (productName))
					return "Unnamed Product";
			
				return productName;
			}
			set {
				productName = value;
			}
		}

		public static void Init ()
		{
			MonoDevelop.Core.Web.WebService.Initialize ();
		}
	}
}
