/*
 * Process entry point. It sets up branding and platform hooks, initializes AppKit and the
 * installer library, and checks that the C library can be reached. It then reads options from the
 * XI_OPTIONS environment variable and then from the command line, initializes the installer and
 * analytics, and runs the application loop. Installer shutdown runs in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppKit;
using Foundation;
using Mono.Options;
using Mono.Unix.Native;

using Xamarin;
using Xamarin.Installer;
using Xamarin.Web;
using Xamarin.Web.Installer;

namespace MacInstaller
{
	class MainClass
	{
		#region Public Properties

		public static MacBranding Branding { get; private set; }

		/// <summary>
		/// Environment-variable arguments come first, followed by the real command-line arguments.
		/// </summary>
		public static string[] CommandLineArgs { get; private set; }
		#endregion

		#region Main Entry Point

		static void Main (string[] args)
		{
			// Lets installer threads create an autorelease pool for native objects.
			ThreadWrapper.Implementation = () => new NSAutoreleasePool ();
			InitProduct ();
			if (Branding == null)
				throw new InvalidOperationException ("No branding in this installer!");

			try {
				NSApplication.Init ();
				Xamarin.Web.Installer.Utilities.Init ();

				try {
					Utsname uname;
					// A trivial native call used only to detect a missing native library; if it
					// fails, a critical alert is shown and the process exits with code 1.
					Syscall.uname (out uname);
				} catch (DllNotFoundException) {
					var alert = new NSAlert {
						AlertStyle = NSAlertStyle.Critical,
						MessageText = "C library cannot be found.",
						InformativeText = string.Format ("The installer cannot work without access to the C library. Please report the issue to {0}, thank you!", "support@installer.example")
					};

					alert.RunModal ();
					Environment.Exit (1);
				}

				var environmentOptions = Environment.GetEnvironmentVariable ("XI_OPTIONS");
				var xiArgs = new List<string> ();
				if (!string.IsNullOrEmpty (environmentOptions)) {
					// Split on spaces with empty entries dropped and no quoting, so "a  b" gives
					// two arguments.
					string[] argv = environmentOptions.Split (new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
					xiArgs.AddRange (argv);
					ParseOptions (argv);
				}
				xiArgs.AddRange (args);
				CommandLineArgs = xiArgs.ToArray ();
				// Parsed after the environment options, so OfflineMode and any manifest given on
				// the command line take precedence.
				ParseOptions (args);

				Utilities.InitializeInstaller (AnalyticsEnable.Set);
				Xamarin.Web.Installer.Utilities.InitializeAnalytics (AnalyticsEnable.Set);

				// Receives only the real arguments, not the environment ones.
				NSApplication.Main (args);
			} finally {
				Utilities.ShutdownInstaller ();
			}
		}
	

		static void ParseOptions (string[] args)
		{
			AppDelegate.OfflineMode = OfflineDownloader.OfflineInstallerCreator.IsOfflineBuildMode (args);
			var options = new OptionSet { 
				{ "manifest=", v => Xamarin.Web.Installer.Utilities.ForcedManifestUrl = v },
				{ "force-from-resources", v => Xamarin.Web.Installer.Utilities.ForceManifestFromResources = true }
			};
			// A malformed option such as manifest without a value raises OptionException; it is
			// swallowed, so parsing of that array stops, but values already applied are kept.
			try {
				options.Parse (args);
			} catch (OptionException) {
			}
		}
		#endregion

		#region Private Methods

		static void InitProduct ()
		{
			Branding = new MacBrandingUniversal ();
			PlatformInit ();
		}

		static void PlatformInit ()
		{
			Platform.Init ();
			Platform.ProductName = "Xamarin";
			Platform.GetInteractionUI = Handlers.GetInteractionUI;
		}
		#endregion
	}
}
