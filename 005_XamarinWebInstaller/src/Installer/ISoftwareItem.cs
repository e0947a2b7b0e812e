/*
 * One installable product described by a manifest entry, as the installation state, the task
 * manager and the UI see it: its names and versions, whether it is installed or needs installing,
 * how the user selected it and what it depends on, its licence, its detection result, the values
 * its manual installation instructions use, and the steps that detect and install it.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Xamarin.Web.Installer.Installer
{
	public interface ISoftwareItem
	{
		string Name { get; }
		string GenericName { get; }
		string ShortServerName { get; }
		string VersionShort { get; }
		string VersionFull { get; }
		Version InstalledVersion { get; }
		string InstalledVersionFull { get; }

		bool IsInstalled { get; }
		bool NeedsInstall { get; set; }
		bool HasAdditionalInfo { get; }
		bool IsSelectable { get; }
		bool SelectedForInstallation { get; set; }
		UserSelectionState UserSelectedForInstallation { get; set; }
		bool IsRequiredDependency { get; set; }
		IList<string> DependsOn { get; }

		string License { get; }
		bool LicenseShown { get; set; }
		bool LicenseAccepted { get; set; }

		SoftwareItemDetectionResult DetectionResult { get; set; }
		Exception Exception { get; set; }

		IList<XmlNode> ManualInstructionsRoot { get; }
		string GetDocVariableValue (string name, string defaultValue = null);
		bool IsDocConditionSet (string name, bool defaultValue = false);
		DocExecutable GetDocExecutable (string name);

		dynamic Info { get; }
		object State { get; }
		IImageResource Icon { get; }
		bool SelectedByDefault { get; }
		bool UserInteractionRequired { get; }
		bool LicenseIsRtf { get; }

		bool SupportsDownloads { get; }
		List<string> AllDownloadURLs { get; }
		List<string> NoInstallDownloadedPaths { get; }
		ulong DownloadSize { get; }
		bool DownloadsEnqueued { get; }
		void EnqueueDownloads ();

		event EventHandler<SoftwareItemStatusUpdateEventArgs> StatusUpdate;
		event EventHandler InstallationStart;
		bool InstallationCompleted { get; set; }
		bool InstallationFailed { get; set; }
		bool Install (uint tryNumber);

		void Init (UpdateInfo info);
		bool NeedsUpdate ();
		void ScheduleUserInteractions ();
		void UserInteractionComplete (IUserInteractionState state);
		void CalculateDownloadSize ();
	}
}
