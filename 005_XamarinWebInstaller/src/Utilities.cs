using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using Ionic.Zip;
using System.IO.Compression;
using System.Threading;
using System.Xml.Serialization;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Reflection;
using System.Linq;
using Xamarin.Installer.Common.Data;
using Xamarin.Components.Ide;
using Xamarin.Components.Ide.Web;

using Microsoft.VisualStudio.Telemetry;

using Mono.Unix;
using Mono.Unix.Native;

using AppKit;
using MonoDevelop.MacInterop;

using Xamarin.MacDev;
using Xamarin.Installer;
using Xamarin.Installer.Common;
using Xamarin.Web.Installer.Installer;
using Xamarin.Web.Installer.Reporting;

using TaskCreationOptions = System.Threading.Tasks.TaskCreationOptions;
using TaskContinuationOptions = System.Threading.Tasks.TaskContinuationOptions;
using CommonHelpers = Xamarin.Installer.Common.Helpers;

using Xamarin.Web.Installer.Resources;

namespace Xamarin.Web.Installer
{
	public class Utilities
	{
		const string unzipPath		= "/usr/bin/unzip";
		const string sysctlPath		= "/usr/sbin/sysctl";
		static MacUtilitiesConfiguration config;

		public const TaskCreationOptions DefaultTaskCreationOptions = TaskCreationOptions.PreferFairness | TaskCreationOptions.AttachedToParent;
		public const TaskContinuationOptions DefaultTaskContinuationOptions = TaskContinuationOptions.PreferFairness | TaskContinuationOptions.AttachedToParent | TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.NotOnCanceled;

		public static string UserName {
			get {
				return String.IsNullOrEmpty (userName) ? GetUserName () : userName;
			}

			set {
				userName = value;
			}
		}

		static string userName;

		static string GetUserName ()
		{
			return Environment.GetEnvironmentVariable ("USER");
		}

		public static bool LoadPlist (string filePath, out PDictionary pdict)
		{
			pdict = null;
			try {
				pdict = PDictionary.FromFile (filePath);
			} catch (Exception ex) {
				Log.Warning ("Unable to load plist from {0}. {1}", filePath, ex.Message);
				return false;
			}
			return pdict != null;
		}

		public static bool LoadPlistFromXml (string xml, out PDictionary pdict)
		{
			pdict = null;
			try {
				pdict = PObject.FromString (xml) as PDictionary;
			} catch (Exception ex) {
				Log.Warning ("Unable to parse plist from string. {0}", ex.Message);
				return false;
			}
			return pdict != null;
		}

		public static void SetFileSystemEntryOwner (string path, string fileOwnerName)
		{
		}

		public static string GetShortPath (string path)
		{
			return path;
		}

		public const uint RETRIES = 3;

		private const ulong UL_KILOBYTE		    = 1024;
		private const ulong UL_MEGABYTE			= 1048576;
		private const ulong UL_GIGABYTE			= 1073741824;
		private const ulong UL_TERABYTE			= 1099511627776;
		private const ulong UL_PETABYTE			= 1125899906842624;
		private const ulong UL_EXABYTE			= 1152921504606846976;

		private const decimal FL_KILOBYTE		= 1024.0M;
		private const decimal FL_MEGABYTE		= 1048576.00M;
		private const decimal FL_GIGABYTE		= 1073741824.000M;
		private const decimal FL_TERABYTE		= 1099511627776.0000M;
		private const decimal FL_PETABYTE		= 1125899906842624.00000M;
		private const decimal FL_EXABYTE		= 1152921504606846976.000000M;

		static string homeDirectory;
		public static string GetHomeDirectory ()
		{
			string home = Environment.GetEnvironmentVariable ("HOME");
			if (String.IsNullOrEmpty (home) || !Directory.Exists (home))
				home = Environment.GetFolderPath (Environment.SpecialFolder.Personal);

			return home;
		}

		static bool RunningFromVS ()
		{
			return false;
		}

		public static bool ForceManifestFromResources {
			get;
			set;
		}

		public static string ForcedManifestUrl {
			get;
			set;
		}

		public static bool UseTestXamarinAndroidSDKManifest {
			get;
			set;
		}

		public static string TestXamarinAndroidSDKManifestURL {
			get;
			set;
		}

		public delegate bool ProxyConfigurator (out bool userCancelled);

		public static ProxyConfigurator PlatformProxyConfigurator {
			get;
			set;
		}

		public static IUtilitiesConfigurationProvider UtilitiesConfigurationProvider {
			get;
			set;
		}

		public static void Init ()
		{
			if (config != null)
				return;
			systemDrive = "/"; // it's always "/", right?
			// DotNetZip reads entry names in the IBM437 code page, which .NET serves through this provider.
			System.Text.Encoding.RegisterProvider (System.Text.CodePagesEncodingProvider.Instance);

			// The Android catalogue to use, from the app config unless already set.
			bool useTestAndroidManifest;
			if (!UseTestXamarinAndroidSDKManifest && Boolean.TryParse (System.Configuration.ConfigurationManager.AppSettings ["UseTestXamarinAndroidSDKManifest"], out useTestAndroidManifest))
				UseTestXamarinAndroidSDKManifest = useTestAndroidManifest;
			if (String.IsNullOrEmpty (TestXamarinAndroidSDKManifestURL))
				TestXamarinAndroidSDKManifestURL = System.Configuration.ConfigurationManager.AppSettings ["TestXamarinAndroidSDKManifestURL"];

			if (UtilitiesConfigurationProvider == null) {
				config = new MacUtilitiesConfiguration ();
			} else {
				config = UtilitiesConfigurationProvider.Create () as MacUtilitiesConfiguration;
				if (config == null) {
					throw new InvalidOperationException ("Invalid utilities configuration provider");
				}
			}
		}

		public static string GetDriveForPath (string path)
		{
			string trimmedPath = (path ?? String.Empty).Trim ();
			if (String.IsNullOrEmpty (trimmedPath)) {
				return "/";
			}

			UnixDriveInfo[] drives = UnixDriveInfo.GetDrives ();
			if (drives == null || drives.Length == 0) {
				return "/";
			}

			// Hopefully, there won't too many of them
			foreach (UnixDriveInfo di in drives) {
				if (di == null || di.RootDirectory == null || String.IsNullOrEmpty (di.RootDirectory.FullName)) {
					continue;
				}
				string dir = di.RootDirectory.FullName;
				if (!dir.EndsWith ("/", StringComparison.Ordinal)) {
					dir += "/";
				}
				if (path.StartsWith (dir, StringComparison.OrdinalIgnoreCase)) {
					return dir;
				}
			}

			return "/";
		}

		public static bool DisableAnalytics {
			get { return IsAnalyticsDisabled (); }
			set { SetAnalyticsState (value); }
		}

		static bool IsAnalyticsDisabled ()
		{
			return true;
		}

		static void SetAnalyticsState (bool disabled)
		{
		}

		static bool UnzipExternal (string baseDirectory, string file)
		{
			if (!File.Exists (unzipPath) || !IsFileExecutable (unzipPath, silent: true))
				return false;

			Log.Debug ("Processing ZIP archive with external utility");
			int exitCode;
			string output = CommonUtilities.RunCommand (unzipPath, out exitCode, "-o", file, "-d", baseDirectory);

			if (exitCode != 0 && exitCode != 1) { // "unzip" returns 0 on success, 1 on warnings. Everything else is an error
				// For anything but security and stack traces I'll be happy with user reports
				if (!String.IsNullOrEmpty (output)) {
					Log.Error ("{0} failed with error code {1}. Showing output.", unzipPath, exitCode);
					string[] lines = output.Split ('\n');
					foreach (string line in lines) {
						Log.Debug (line);
					}
				}
				return false;
			}

			return true;
		}

		public static void OpenUrlInDefaultBrowser (string url)
		{
			url = (url ?? String.Empty).Trim ();
			if (String.IsNullOrEmpty (url))
				return;

			try {
				int exitCode;
				CommonUtilities.RunCommand ("/usr/bin/open", out exitCode, true, url);
				if (exitCode != 0)
					Log.Warning ("Failed to open URL '{0}' in the user's default browser. The 'open' command returned with error code {1}", url, exitCode);
			} catch (Exception ex) {
				Log.Warning ("Failed to open URL '{0}' in the user's default browser. {1}", url, ex.Message);
			}
		}

		public static void OpenInstallationLog ()
		{
			if (String.IsNullOrEmpty (LogFilePath) || !FileExists (LogFilePath, true))
				return;

			int exitCode;
			CommonUtilities.RunCommand ("/usr/bin/open", out exitCode, true, "-a", "Console.app", "--args", LogFilePath);
			if (exitCode != 0)
				Process.Start (LogFilePath);
		}

		public static bool RunSysctl (string variable, out string value, bool silent = false)
		{
			if (String.IsNullOrEmpty (variable))
				throw new ArgumentException ("must not be null or empty", "variable");

			value = null;
			if (!File.Exists (sysctlPath))
				return false;

			try {
				int exitCode;
				string output = CommonUtilities.RunCommand (sysctlPath, out exitCode, variable);
				if (exitCode != 0 || String.IsNullOrEmpty (output)) {
					if (!silent) {
						if (exitCode != 0)
							Log.Info ("{0} failed with exit code {1}", sysctlPath, exitCode);
						else
							Log.Info ("{0} produced no output", sysctlPath);
					}
					return false;
				}

				string[] parts = output.Split (':');
				if (parts.Length != 2) {
					if (!silent)
						Log.Info ("Unexpected output format of {0}: {1}", sysctlPath, output);
					return false;
				}

				value = parts [1].Trim ();
			} catch (Exception ex) {
				if (!silent)
					Log.Exception ("Failed to run {0}", ex, sysctlPath);
				return false;
			}

			return true;
		}

		public static string RunWithPrivileges <T> (Action <string, T> lineProcessor, T state, bool needsPrivileges, ref AuthorizationServices auth, out int exitCode, string command, params string[] args)
		{
			exitCode = Int32.MinValue;
			string output;
			string commandArgs = String.Join (" ", args);

			if (needsPrivileges) {
				Log.Debug ("Running '{0} {1}' with privileges", command, commandArgs);
				if (auth == null) {
					Log.Debug ("Preauthenticating the command");
					auth = new AuthorizationServices ("Contoso Installer needs to install software with administrative privileges.");
				}
				output = auth.Run <T> (lineProcessor, state, true, out exitCode, command, args);
			} else {
				Log.Debug ("Running '{0} {1}' without root privileges", command, commandArgs);
				output = CommonUtilities.RunCommand (command, out exitCode, args);
			}

			if (exitCode != 0)
				Log.Error ("Command '{0}' failed with error code '{1}'", command, exitCode);

			return output;
		}

		public static void LoadRtf (NSTextView tv, string rtfText)
		{
			string tempFile = Path.GetTempFileName ();
			try {
				File.WriteAllText (tempFile, rtfText);
				tv.FromRtfdFile (tempFile);
				tv.RichText = true;
			} catch {
				tv.Value = rtfText;
				tv.RichText = false;
			}

			try {
				File.Delete (tempFile);
			} catch {
			}
		}

		public static string ProductName {
			get { return Config.ProductName; }
		}

		static string systemDrive;
		public static string SystemDrive {
			get { return systemDrive; }
		}

		internal static IInstrumentationHandler Instrumentation {
			get; private set;
		}

		internal static bool InstrumentationActive {
			get { return Instrumentation != null; }
		}

		public static UtilitiesConfiguration Config {
			get {
				if (config == null)
					throw new InvalidOperationException ("Utilities have not been configured properly.");

				return config;
			}
		}

		public static string ManifestDownloadRelativeURL {
			get { return Config.ManifestDownloadRelativeURL; }
		}

		public static OperatingSystemInfo OSInformation {
			get { return Config.OSInformation; }
		}

		public static string HomeDirectory {
			get {
				if (String.IsNullOrEmpty (homeDirectory))
					return GetHomeDirectory ();
				return homeDirectory;
			}
			set { homeDirectory = value; }
		}

		public static IImageResourceProvider ImageResourceProvider {
			get { return Config.GetImageResourceProvider (); }
		}

		public static InstallationArchiveHandler ArchiveHandler {
			get {
				var ret = Config.ArchiveHandler;

				if (ret == null)
					throw new InvalidOperationException ("Internal: archive handler not specified.");

				return ret;
			}
		}

		public static string LocalBasePath {
			get { return Config.LocalBasePath; }
		}

		public static string BaseTempDirectory {
			get { return Path.Combine (Config.TemporaryDirectory, Config.BaseTempSubdirectory); }
		}

		public static string DownloadsDirectory {
			get { return Path.Combine (BaseTempDirectory, "downloads"); }
		}

		public static readonly string UserApplicationDataPath = CommonHelpers.UserApplicationDataPath;

		static Guid installationId;
		public static Guid InstallationId
		{
			get {
				if (installationId == Guid.Empty)
					installationId = Guid.NewGuid ();
				return installationId;
			}
		}

		static Guid machineId;
		public static Guid MachineId
		{
			get {
				if (machineId == Guid.Empty)
					GetMachineID ();

				return machineId;
			}
		}

		public static bool IsDebugBuild {
			get {
				#if DEBUG
				return true;
				#else
				return false;
				#endif
			}
		}

		static string logFilePath;
		public static string LogFilePath {
			get { return logFilePath; }
		}

		static int fileLoggerId;
		public static int FileLoggerId {
			get { return fileLoggerId; }
		}

		public static string FirstRunContentLocation {
			get { return Config.FirstRunContentLocation; }
		}

		static string userAgent;
		public static string UserAgent {
			get {
				if (String.IsNullOrEmpty (userAgent)) {
					Version v = GetInstallerVersion ();
					userAgent = String.Format ("ContosoInstaller {0}", v.ToString ());
				}

				return userAgent;
			}
		}

		// Return a shortened server name if known, otherwise return a generic "unknown server" name.
		public static string GetShortServerName (string url)
		{
			ISoftwareItem si;
			InstallationState state = InstallationState.Instance;

			if (String.IsNullOrEmpty (url) || !state.UrlOwnerMap.TryGetValue (url, out si) || si == null || String.IsNullOrEmpty (si.ShortServerName)) {
				return Xamarin_Web_Installer_Installer_Utilities.UnknownServerName;
			}

			return si.ShortServerName;
		}

		public static string FormatWebExceptionReason (WebException ex)
		{
			if (ex == null)
				return Xamarin_Web_Installer_Installer_Utilities.UnknownWebExceptionReason;

			string reason;
			switch (ex.Status) {
				case WebExceptionStatus.CacheEntryNotFound:
					reason = Xamarin_Web_Installer_Installer_Utilities.WebException_CacheEntryNotFound;
					break;

				case WebExceptionStatus.ConnectFailure:
					reason = Xamarin_Web_Installer_Installer_Utilities.WebException_ConnectFailure;
					break;

				case WebExceptionStatus.ConnectionClosed:
					reason = Xamarin_Web_Installer_Installer_Utilities.WebException_ConnectionClosed;
					break;

				case WebExceptionStatus.KeepAliveFailure:
					reason = Xamarin_Web_Installer_Installer_Utilities.WebException_KeepAliveFailure;
					break;

				case WebExceptionStatus.MessageLengthLimitExceeded:
					reason = Xamarin_Web_Installer_Installer_Utilities.WebException_MessageLengthLimitExceeded;
					break;

				case WebExceptionStatus.NameResolutionFailure:
					reason = Xamarin_Web_Installer_Installer_Utilities.WebException_NameResolutionFailure;
					break;

				case WebExceptionStatus.Pending:
					reason = Xamarin_Web_Installer_Installer_Utilities.WebException_Pending;
					break;

				case WebExceptionStatus.PipelineFailure:
					reason = Xamarin_Web_Installer_Installer_Utilities.WebException_PipelineFailure;
					break;

				case WebExceptionStatus.ProtocolError:
					reason = Xamarin_Web_Installer_Installer_Utilities.WebException_ProtocolError;
					break;

				case WebExceptionStatus.ProxyNameResolutionFailure:
					reason = Xamarin_Web_Installer_Installer_Utilities.WebException_ProxyNameResolutionFailure;
					break;

				case WebExceptionStatus.ReceiveFailure:
					reason = Xamarin_Web_Installer_Installer_Utilities.WebException_ReceiveFailure;
					break;

				case WebExceptionStatus.RequestCanceled:
					reason = Xamarin_Web_Installer_Installer_Utilities.WebException_RequestCanceled;
					break;

				case WebExceptionStatus.RequestProhibitedByCachePolicy:
					reason = Xamarin_Web_Installer_Installer_Utilities.WebException_RequestProhibitedByCachePolicy;
					break;

				case WebExceptionStatus.RequestProhibitedByProxy:
					reason = Xamarin_Web_Installer_Installer_Utilities.WebException_RequestProhibitedByProxy;
					break;

				case WebExceptionStatus.SecureChannelFailure:
					reason = Xamarin_Web_Installer_Installer_Utilities.WebException_SecureChannelFailure;
					break;

				case WebExceptionStatus.SendFailure:
					reason = Xamarin_Web_Installer_Installer_Utilities.WebException_SendFailure;
					break;

				case WebExceptionStatus.ServerProtocolViolation:
					reason = Xamarin_Web_Installer_Installer_Utilities.WebException_ServerProtocolViolation;
					break;

				case WebExceptionStatus.Success:
					reason = Xamarin_Web_Installer_Installer_Utilities.WebException_Success;
					break;

				case WebExceptionStatus.Timeout:
					reason = Xamarin_Web_Installer_Installer_Utilities.WebException_Timeout;
					break;

				case WebExceptionStatus.TrustFailure:
					reason = Xamarin_Web_Installer_Installer_Utilities.WebException_TrustFailure;
					break;

				case WebExceptionStatus.UnknownError:
					reason = Xamarin_Web_Installer_Installer_Utilities.WebException_UnknownError;
					break;

				default:
					reason = Xamarin_Web_Installer_Installer_Utilities.UnknownWebExceptionReason;
					break;
			}

			return reason;
		}

		public static void InitializeAnalytics (AnalyticsEnable analyticsMode)
		{
			Log.Info ("Analytics ({0}): {1}", analyticsMode, Analytics.Enabled ? "on" : "off");
		}

		public static void InitializeInstallerCommon ()
		{
			CreateAndRegisterLoggers ();
			Log.Info ("Installation ID: {0}", InstallationId);
			Log.Info ("Operating system: {0}", OSInformation);
			Log.Info ("Installer product: {0}", ProductName);
			Log.Info ("Installer version: {0}", GetInstallerVersionString ());
			LogStatus (InstallationStatus.InProgress);
		}

		public static void CreateAndRegisterLoggers ()
		{
			string logFilesRootPath = Config.LogFilesPath;
			long baseName = DateTime.Now.Ticks;

			logFilePath = Path.Combine (logFilesRootPath, String.Format ("InstallLog.{0}.txt", baseName));

			string logFailoverFile = Path.Combine (logFilesRootPath, String.Format ("InstallLog.Fallback.{0}.txt", baseName));
			BaseLogger.FallbackLogFilePath = logFailoverFile;

			try {
				if (!Directory.Exists (logFilesRootPath))
					Directory.CreateDirectory (logFilesRootPath);

				fileLoggerId = Log.RegisterLogger (new FileLogger (logFilePath, true));
			}  catch (Exception ex) {
				Log.Exception ("Failed to register file logger", ex);
			}
		}

		public static void LogStatus (InstallationStatus status, InstallationFailureCause failureCause = InstallationFailureCause.Other, Exception ex = null, bool storeInGlobalState = true)
		{
			string message;
			switch (status) {
			case InstallationStatus.AbortedByUser:
				message = "Status: aborted by user";
				Analytics.session.PostOperation ("xamarininstaller/status/aborted", TelemetryResult.UserFault);
				break;

			case InstallationStatus.Failed:
				message = "Status: failed.";
				Analytics.session.PostOperation ("xamarininstaller/status/failed", TelemetryResult.Failure, failureCause.AsString ());
				break;

			case InstallationStatus.Successful:
				message = "Status: successful";
				Analytics.session.PostOperation ("xamarininstaller/status/success", TelemetryResult.Success);
				break;

			case InstallationStatus.UnhandledException:
				message = "Status: unhandled exception caught";
				break;

			case InstallationStatus.InProgress:
				message = "Status: in progress";
				break;

			case InstallationStatus.Completed:
				message = "Status: completed";
				break;

			case InstallationStatus.InvalidStatus:
				message = "Status: invalid";
				break;

			default:
				message = String.Format ("Status: unknown - {0}, folding to invalid", status);
				status = InstallationStatus.InvalidStatus;
				Analytics.session.PostOperation ("xamarininstaller/status/invalid", TelemetryResult.Failure, status.AsString ());
				break;
			}

			if (storeInGlobalState)
				InstallationState.Instance.Status = status;

			try {
				var ctx = new LoggerErrorContext ();
				ctx.Add (new StatusLoggerData (status, failureCause));
				Log.Info (message, ctx);

				if (status == InstallationStatus.UnhandledException && ex != null) {
					Log.Exception ("Unhandled exception caught.", ex);
				}
			} catch (Exception e) {
				BaseLogger.WriteFallback (LogErrorLevel.Error, String.Format ("Failed to log status. {0}", e), false);
			}
		}

		public static string Unzip (string baseDirectory, string file, string fileOwnerName = null, bool ignoreTopLevelDirChecks = false)
		{
			Log.Info ("Unzipping file '{0}' to directory '{1}", file, baseDirectory);

			if (String.IsNullOrEmpty (baseDirectory)) {
				Log.Error ("No base directory given, unable to unzip. Throwing exception.");
				throw new InstallException (Xamarin_Web_Installer_Installer_Utilities.UnzipNoBaseDirectory);
			}

			if (String.IsNullOrEmpty (file)) {
				Log.Error ("No ZIP archive specified..");
				throw new InstallException (Xamarin_Web_Installer_Installer_Utilities.UnzipNoArchive);
			}

			if (!Directory.Exists (baseDirectory)) {
				try {
					Directory.CreateDirectory (baseDirectory);
					SetFileSystemEntryOwner (baseDirectory, fileOwnerName);
				} catch (Exception ex) {
					Log.Exception (String.Format ("Failed to create base directory '{0}' to unzip archive.", baseDirectory), ex);
					return null;
				}
			}

			if (!UnzipExternal (baseDirectory, file)) {
				Log.Debug ("Processing ZIP archive internally, external unzip failed");
				FileStream fs = null;
				try {
					fs = File.OpenRead (file);
				} catch (Exception ex) {
					LogStatus (InstallationStatus.Failed);
					Log.Exception ("Failed to open ZIP archive '{0}', exception was thrown.", ex, file);
					throw new InstallException (
								String.Format (Xamarin_Web_Installer_Installer_Utilities.UnzipException, file),
								ex);
				}
				using (ZipInputStream zis = new ZipInputStream (fs)) {
					ZipEntry entry;
					while ((entry = zis.GetNextEntry ()) != null)
						ProcessZipEntry (baseDirectory, zis, entry, fileOwnerName);
				}
			}

			string topLevelDir = null;
			string[] dirs = Directory.GetDirectories (baseDirectory);
			switch (dirs.Length) {
			case 0:
				if (!ignoreTopLevelDirChecks)
					throw new InvalidOperationException ("No top-level directory in archive. Please report.");
				topLevelDir = ".";
				break;

			case 1:
				topLevelDir = dirs [0];
				break;

			default:
				if (!ignoreTopLevelDirChecks)
					throw new InvalidOperationException ("Too many top-level directories in archive. Please report.");

				topLevelDir = ".";
				break;
			}

			string toRet = Path.GetFullPath (Path.Combine (baseDirectory, topLevelDir));
			Log.Info ("Archive unzipped to '{0}'", toRet);

			return toRet;
		}

		static void SafeSetLastWriteTime (string path, DateTime stamp)
		{
			try {
				if (Directory.Exists (path)) {
					Directory.SetLastWriteTime (path, stamp);
				} else if (File.Exists (path)) {
					File.SetLastWriteTime (path, stamp);
				}
			} catch {
			}
		}

		static void ProcessZipEntry (string baseDirectory, ZipInputStream zis, ZipEntry entry, string fileOwnerName)
		{
			if (String.IsNullOrEmpty (entry.FileName))
				return;

			string entryPath = entry.FileName.Replace ("\\", "/");
			if (entryPath [0] == '/')
				entryPath = entryPath.Substring (1);

			string extractPath = Path.GetFullPath (Path.Combine (baseDirectory, entryPath));
			if (!IsPathWithinDirectory (baseDirectory, extractPath)) {
				Log.Warning ("Skipping ZIP entry '{0}', it would be extracted outside of '{1}'", entry.FileName, baseDirectory);
				return;
			}

			if (entry.IsDirectory) {
				CreateZipDirectory (extractPath, entry, fileOwnerName);
				return;
			}

			CreateZipDirectory (Path.GetDirectoryName (extractPath), entry, fileOwnerName);

			var buffer = new byte[4096];
			using (FileStream output = new FileStream (extractPath, FileMode.Create, FileAccess.Write, FileShare.None)) {
				int size;
				while ((size = zis.Read (buffer, 0, buffer.Length)) > 0) {
					output.Write (buffer, 0, size);
				}
			}
			SafeSetLastWriteTime (extractPath, entry.ModifiedTime);
			File.SetAttributes (extractPath, FileAttributes.Normal);
			Config.SetFileAttributes (extractPath, ((int) entry.Attributes) >> 16);
			SetFileSystemEntryOwner (extractPath, fileOwnerName);
		}

		static bool IsPathWithinDirectory (string baseDirectory, string fullPath)
		{
			string basePath = Path.GetFullPath (baseDirectory).TrimEnd (Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			string path = fullPath.TrimEnd (Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

			if (String.Equals (path, basePath, StringComparison.Ordinal))
				return true;

			return path.StartsWith (basePath + Path.DirectorySeparatorChar, StringComparison.Ordinal);
		}

		static void CreateZipDirectory (string path, ZipEntry entry, string fileOwnerName)
		{
			if (Directory.Exists (path))
				return;

			Directory.CreateDirectory (path);
			SafeSetLastWriteTime (path, entry.ModifiedTime);
			SetFileSystemEntryOwner (path, fileOwnerName);
		}

		static Stream GetInstallerManifestResourceStream (string name)
		{
			UtilitiesConfiguration configuration = Config;
			List <Assembly> asmList = configuration.ResourceAssemblies;

			if (asmList == null || asmList.Count == 0)
				return null;

			foreach (Assembly asm in asmList) {
				if (asm == null)
					continue;

				Stream ret = GetManifestResourceStream (asm, name, configuration.ManifestResourceNamespace);
				if (ret != null)
					return ret;
			}

			return null;
		}

		public static Stream GetManifestResourceStream (Assembly asm, string name, string ns)
		{
			if (String.IsNullOrEmpty (name))
				throw new ArgumentNullException ("name");

			if (ns == null)
				ns = String.Empty;
			else
				ns += ".";

			try {
				return asm.GetManifestResourceStream (ns + name);
			} catch (Exception ex) {
				Log.Exception ("Failed to retrieve manifest resource '{0}'. Exception was thrown.", ex, name);
			}
			return null;
		}

		public static InstallationSizes GetInstallationSizes ()
		{
			Log.Info ("Retrieving installation size manifest.");
			string xml = GetManifest ("Installation size manifest", Config.SizesResourceName, Config.SizesDownloadRelativeURL, throwOnMissing: false, fallbackToEmbedded: false);
			if (String.IsNullOrEmpty (xml))
				return null;

			var ret = new InstallationSizes ();

			ret.FillFromXML (xml);

			return ret;
		}

		public static string GetInstallerManifest ()
		{
			Log.Info ("Retrieving installation manifest.");
			string hash = BuildInfo.GitHash;
			string tag = BuildInfo.Tag == null ? null : BuildInfo.Tag.Trim ();
			bool tagIsValid = !String.IsNullOrEmpty (tag);
			string baseUrl = ManifestDownloadRelativeURL;
			var urls = new List <string> ();

			if (tagIsValid)
				urls.Add (String.Format ("{0}/{1}/{2}", tag, hash, baseUrl));
			urls.Add (String.Format ("{0}/{1}", hash, baseUrl));
			if (tagIsValid)
				urls.Add (String.Format ("{0}/{1}", tag, baseUrl));
			urls.Add (baseUrl);

			string ret = null;
			for (int i = 0; i < urls.Count; i++) {
				bool lastUrl = i == urls.Count - 1;

				// Pass false for throwOnMissing, we don't want exceptions raised here, default manifest has to be tried first
				// Pass true for "fineIfMissing", so that if download of any manifest fails, we're not showing any diagnostics
				// Pass true for "fallbackToEmbedded" for the last URL, to fall back to the embedded one
				ret = GetManifest ("Installation manifest", Config.ManifestResourceName, urls [i], throwOnMissing: lastUrl, fineIfMissing: !lastUrl, fallbackToEmbedded: lastUrl);
				if (!String.IsNullOrEmpty (ret))
					break;
			}

			return ret;
		}

		public static void FallBackToEmbeddedManifest (InstallationState state = null)
		{
			if (state == null)
				state = InstallationState.Instance;

			string embeddedManifestXML = null;
			try {
				embeddedManifestXML = GetEmbeddedInstallerManifest (quiet: true, throwOnMissing: false);
			} catch (Exception ex) {
				Log.Exception ("Warning: failed to read the embedded manifest. Installation may fail if the online manifest isn't read.", ex);
			}
			state.SetInstallationPath (embeddedManifestXML, true);
		}

		public static string GetEmbeddedInstallationSizes (bool quiet = true, bool throwOnMissing = false)
		{
			return LoadEmbeddedManifest (quiet, Config.SizesResourceName, "Installation sizes", throwOnMissing);
		}

		public static string GetEmbeddedInstallerManifest (bool quiet = true, bool throwOnMissing = false)
		{
			return LoadEmbeddedManifest (quiet, Config.ManifestResourceName, "Installation manifest", throwOnMissing);
		}

		static string LoadEmbeddedManifest (bool quiet, string resourceName, string description, bool throwOnMissing)
		{
			Stream stream = null;
			bool shouldThrow = false;
			Exception lastException = null;

			try {
				stream = GetInstallerManifestResourceStream (resourceName);
			} catch (Exception ex) {
				if (!quiet)
					Log.Exception ("{0} resource stream retrieval failure.", ex, description);
				lastException = ex;
				shouldThrow = throwOnMissing;
			}

			try {
				if (!quiet)
					Log.Info ("{0}: reading from assembly.", description);

				if (stream == null) {
					shouldThrow = throwOnMissing;
				} else {
					using (var reader = new StreamReader (stream, Encoding.UTF8)) {
						return reader.ReadToEnd ();
					}
				}
			} catch (Exception ex) {
				if (!quiet)
					Log.Exception ("{0}: failed to retrieve resource from assembly. Exception was thrown.", ex, description);

				lastException = ex;
				shouldThrow = throwOnMissing;
			}

			if (shouldThrow)
				throw new InstallException (Xamarin_Web_Installer_Installer_Utilities.CannotGetListFromResources, lastException);

			return null;
		}

		static string GetManifest (string description, string resourceName, string resourceRelativeUrl, bool throwOnMissing = true, bool fineIfMissing = false, bool fallbackToEmbedded = false)
		{
			string url;

			if (!String.IsNullOrEmpty (ForcedManifestUrl)) {
				url = ForcedManifestUrl;
				Log.Info ("Retrieving manifest from forced URL: {0}", url);
			} else if (InstallationState.Instance.OfflineMode) {
				if (resourceRelativeUrl [0] == '/') {
					resourceRelativeUrl = resourceRelativeUrl.Substring (1);
				}
				url = "file://localhost/" + resourceRelativeUrl;
			} else {
				url = "https://www.installer.example/installer_assets/v3/" + resourceRelativeUrl;
			}

			string ret = null;
			if (!ForceManifestFromResources) {
				Func <string, WebException, bool> webExceptionHandler = delegate (string u, WebException ex) {
					if (ex.Status != WebExceptionStatus.ProtocolError)
						return false;

					HttpWebResponse response = ex.Response as HttpWebResponse;
					if (response == null)
						return false;

					if (response.StatusCode != HttpStatusCode.NotFound)
						return fineIfMissing;

					if (!fineIfMissing)
						Log.Info ("{0} not found online, using the bundled copy", description);
					return true;
				};

				string downloadedManifest;

				try {
					downloadedManifest = DownloadUrl (url, DoDownloadResource, null, webExceptionHandler, noCache: true);
				} catch (Exception ex) {
					if (!fineIfMissing)
						Log.Exception ("Failed to download resource from '{0}'", ex, url);

					downloadedManifest = null;
				}

				if (!String.IsNullOrEmpty (downloadedManifest) && File.Exists (downloadedManifest)) {
					return File.ReadAllText (downloadedManifest);
				}
				if (fineIfMissing)
					return null;
			}

			if (InstallationState.Instance.OfflineMode) {
				if (throwOnMissing)
					throw new InvalidOperationException ("Resources not found in off-line mode.");

				return null;
			}

			if (fallbackToEmbedded) {
				ret = LoadEmbeddedManifest (false, resourceName, description, throwOnMissing);
			}

			return ret;
		}

		static void DoDownloadResource (long totalBytes, Stream responseStream, Stream outputStream, object state)
		{
			if (responseStream == null || outputStream == null)
				return;

			byte[] buffer = new byte[8192];
			int maxBytes = buffer.Length;
			int bytesRead = 0;

			while (true) {
				bytesRead = responseStream.Read (buffer, 0, maxBytes);
				if (bytesRead <= 0)
					break;
				outputStream.Write (buffer, 0, bytesRead);
			}
		}

		static string GetLocalizedLicenseFromResources (string baseName, string extension, string licenseName, bool throwOnError)
		{
			// Find the localized license, or just the stock one
			CultureInfo uiCulture = Thread.CurrentThread.CurrentUICulture;
			string fullCultureName = uiCulture.Name;
			string shortCultureName = uiCulture.TwoLetterISOLanguageName;
			List<string> resourceNames = new List<string> {
				String.Format ("{0}.{1}{2}", baseName, fullCultureName, extension),
				String.Format ("{0}.{1}{2}", baseName, shortCultureName, extension),
				String.Format ("{0}{1}", baseName, extension),
			};

			string message;
			Stream resourceStream = null;
			var exceptions = new List <Exception> ();
			foreach (var resourceName in resourceNames) {
				try {
					Log.Debug (String.Format ("Attempting to read license '{0}' resource {1} from manifest resources", licenseName, resourceName));
					resourceStream = Utilities.GetInstallerManifestResourceStream (resourceName);
					if (resourceStream != null)
						break;
				} catch (Exception ex) {
					Log.Info (String.Format ("License '{0}' resource '{1}' could not be read from manifest resources. {2} ({3})", licenseName, resourceName, ex.Message, ex.GetType ()));
					exceptions.Add (ex);
				}
			}

			if (resourceStream == null) {
				if (throwOnError && exceptions.Count > 0) {
					message = String.Format ("Failed to retrieve license '{0}' from resources", licenseName);
					if (exceptions.Count == 1)
						throw new InstallException (message, exceptions [0]);
					throw new InstallException (message, new AggregateException (exceptions));
				}
				return null;
			}

			string toRet = null;
			try {
				using (var reader = new StreamReader (resourceStream, Encoding.UTF8)) {
					toRet = reader.ReadToEnd ();
				}
			} catch (Exception ex) {
				message = String.Format ("Failed to read license '{0}' from resource stream", licenseName);
				Log.Exception (message, ex);
				if (throwOnError)
					throw new InstallException (message, ex);
				return null;
			}  finally {
				if (resourceStream != null)
					resourceStream.Dispose ();
			}

			return toRet;
		}

		public static string GetLicenseFromResources (string softwareItemName, bool throwOnError = true)
		{
			if (String.IsNullOrEmpty (softwareItemName)) {
				if (throwOnError)
					throw new ArgumentNullException ("softwareItemName");

				return null;
			}

			return GetLocalizedLicenseFromResources (String.Format ("{0}License", softwareItemName), Config.LicenseResourceExtension, String.Format ("{0} License", softwareItemName), throwOnError);
		}

		// @fileNameOverride will only be used in offline mode
		public static string GetOfflineModePathFromUrl (string url, string fileNameOverride = null)
		{
			if (!InstallationState.Instance.OfflineMode)
				return url;

			string trimmedUrl = (url ?? String.Empty).Trim ();
			if (String.IsNullOrEmpty (trimmedUrl))
				return String.Empty;

			Uri uri = new Uri (trimmedUrl);
			string uriPath;

			if (uri.AbsolutePath.Length > 0)
				uriPath = uri.AbsolutePath.Substring (1);
			else
				uriPath = String.Empty;

			string offlinePath = Path.Combine (InstallationState.Instance.OfflineStorePath, uriPath).Replace (Path.DirectorySeparatorChar, '/');

			if (String.IsNullOrEmpty (fileNameOverride))
				return offlinePath;
			else
				return Path.Combine (Path.GetDirectoryName (offlinePath), fileNameOverride);
		}

		static WebRequest CreateStandardWebRequest (string url, List<WebNameValueItem> headers = null, List<WebNameValueItem> cookies = null)
		{
			try {
				return AddHeadersAndCookies (WebRequest.Create (url), headers, cookies);
			} catch (NotSupportedException ex) {
				throw new InvalidOperationException (Xamarin_Web_Installer_Installer_BaseSoftwareItem.UrlSchemeNotSupported, ex);
			} catch (UriFormatException ex) {
				throw new InvalidOperationException (Xamarin_Web_Installer_Installer_BaseSoftwareItem.UrlFormatInvalid, ex);
			} catch (Exception ex) {
				throw new InvalidOperationException (Xamarin_Web_Installer_Installer_BaseSoftwareItem.UnableToDownloadUpdate, ex);
			}
		}

		public static ulong GetDownloadSize (IEnumerable <DownloadItemUrl> urls)
		{
			return urls
				.Where (u => u != null)
				.Select (u => GetDownloadSize (u.Url, quiet: true, headers: u.Headers, cookies: u.Cookies))
				.Aggregate (0UL, (p, uSize) => {
					return p + uSize;
				});
		}

		public static ulong GetDownloadSize (string url, bool quiet = false, List <WebNameValueItem> headers = null, List <WebNameValueItem> cookies = null)
		{
			if (InstallationState.Instance.OfflineMode) {
				FileInfo fi = new FileInfo (GetOfflineModePathFromUrl (url));

				if (!fi.Exists)
					return 0;

				return (ulong) fi.Length;
			}

			// We don't necessarily get the download size another way
			WebResponse webResponse = null;
			try {
				webResponse = RequestHelper.GetResponse (
					request: () => CreateStandardWebRequest (url, headers, cookies),
					onRequestCreated: (req) => {
						if (req == null)
							throw new ArgumentNullException ("req");

						req.Method = "HEAD";
					}
				);
				if (!SuccessfulRequest (webResponse as HttpWebResponse)) {
					if (!quiet)
						Log.Info ("Unable to determine download size for '{0}'", url);
					return 0;
				}

				if (!quiet)
					Log.Debug ("Download size for '{0}': {1}", url, webResponse.ContentLength);
				// A length the server leaves out reads -1 and counts as unknown, as a failure does.
				return webResponse.ContentLength < 0 ? 0 : (ulong) webResponse.ContentLength;
			} catch (WebException ex) {
				if (!quiet)
					Log.Exception ("Failed to get content size at '{0}'", ex, url);
				return 0;
			} finally {
				try {
					if (webResponse != null)
						webResponse.Close ();
				} catch (Exception ex) {
					if (!quiet)
						Log.Exception ("Failed to close response while getting size of '{0}'", ex, url);
				}
			}
		}

		static WebRequest AddHeadersAndCookies (WebRequest request, List<WebNameValueItem> headers = null, List<WebNameValueItem> cookies = null)
		{
			if (headers != null && headers.Count > 0) {
				foreach (var item in headers) {
					if (String.IsNullOrEmpty (item.Name)) {
						continue; // This is *illegal* :)
					}
					request.Headers.Add (item.Name, item.Value ?? String.Empty);
				}
			}

			var httpRequest = request as HttpWebRequest;
			if (httpRequest != null && cookies != null && cookies.Count > 0) {
				var cc = new CookieContainer ();
				foreach (var item in cookies) {
					if (String.IsNullOrEmpty (item.Name))
						continue;

					var cookie = new Cookie (item.Name, item.Value ?? String.Empty);
					cc.Add (request.RequestUri, cookie);
				}
				if (cc.Count > 0) {
					httpRequest.CookieContainer = cc;
					httpRequest.AllowAutoRedirect = false;
				}
			}

			return request;
		}

		public static string DownloadUrl (string url, Action <long, Stream, Stream, object> doDownload, Action <CurrentDownloadState> reportProgress = null, bool noCache = false, object state = null, int timeout = 60 * 1000, Stream outputStream = null, string targetFileName = null, List <WebNameValueItem> headers = null, List <WebNameValueItem> cookies = null)
		{
			return DownloadUrl (url, doDownload, reportProgress, null, noCache, state, timeout, outputStream, targetFileName, headers, cookies);
		}

		public static string DownloadUrl (string url, Action <long, Stream, Stream, object> doDownload, Action <CurrentDownloadState> reportProgress, Func<string, WebException, bool> webExceptionHandler, bool noCache = false, object state = null, int timeout = 60 * 1000, Stream outputStream = null, string targetFileName = null, List <WebNameValueItem> headers = null, List <WebNameValueItem> cookies = null)
		{
			if (doDownload == null)
				throw new ArgumentNullException ("doDownload");

			if (InstallationState.Instance.OfflineMode) {
				url = GetOfflineModePathFromUrl (url, targetFileName);
				if (!String.IsNullOrEmpty (url))
					url = "file://" + url;
			}

			if (String.IsNullOrEmpty (url)) {
				Log.Info ("URL was empty.");
				return null;
			}

			Log.Info ("Downloading from '{0}'.", url);
			if (timeout < 20000)
				timeout = 20000;
			Log.Debug ("Setting download timeout for '{0}' to {1}s", url, timeout / 1000);
			WebResponse response = null;
			try {
				var requestUrl = new Uri (url);
				int redirections = 0;
				while (true) {
					response = RequestHelper.GetResponse (
						request: () => {
							try {
								return AddHeadersAndCookies (WebRequest.Create (requestUrl), headers, cookies);
							} catch (NotSupportedException ex) {
								throw new InstallException (Xamarin_Web_Installer_Installer_BaseSoftwareItem.UrlSchemeNotSupported, ex);
							} catch (UriFormatException ex) {
								throw new InstallException (Xamarin_Web_Installer_Installer_BaseSoftwareItem.UrlFormatInvalid, ex);
							} catch (Exception ex) {
								throw new InstallException (Xamarin_Web_Installer_Installer_BaseSoftwareItem.UnableToDownloadUpdate, ex);
							}
						},
						onRequestCreated: (req) => {
							if (req == null)
								throw new ArgumentNullException ("req");
							req.Timeout = timeout;
						}
					);

					var httpResponse = response as HttpWebResponse;
					if (httpResponse == null || httpResponse.Headers [HttpResponseHeader.Location] == null)
						break;

					if (redirections > 10)
						throw new InstallException (String.Format ("Maximum number of redirections exceeded for URL '{0}'", url));

					requestUrl = new Uri (requestUrl, response.Headers [HttpResponseHeader.Location]);
					response.Close ();
					Log.Debug (String.Format ("Request redirected to {0}", requestUrl));
					redirections++;
				}

				return DownloadUrl (response, url, doDownload, reportProgress, noCache, state, outputStream, targetFileName);
			} catch (WebException ex) {
				if (webExceptionHandler != null) {
					try {
						if (webExceptionHandler (url, ex))
							return null;
					} catch (Exception e) {
						Log.Exception ("Web exception handler failed", e);
					}
				}

				Log.Exception ("Failed to retrieve response for URL '{0}'", ex, url);

				// Even when the download fails, we might already have a valid file (from the previous installation, for example)
				string filename, fullPath;
				GetFileNameAndLocation (url, out filename, out fullPath);
				if (ValidateDownloadedFile (fullPath, doDownload, state)) {
					Log.Info ("Download of file '{0}' failed, however a file on disk already exists and is valid.", filename);
					return fullPath;
				}

				throw;
			} finally {
				try {
					if (response != null)
						response.Close ();
				} catch (Exception ex) {
					Log.Exception ("Failed to close response while getting size of '{0}'", ex, url);
				}
			}
		}

		static bool ValidateDownloadedFile (string filePath, Action <long, Stream, Stream, object> doDownload, object state = null, long length = -1)
		{
			if (String.IsNullOrEmpty (filePath) || !File.Exists (filePath))
				return false;

			if (length >= 0) {
				var fi = new FileInfo (filePath);
				if (fi.Length != length) {
					return false;
				}
			}

			if (IsValidFile (filePath)) {
				doDownload (length, null, null, state);
				return true;
			}

			return false;
		}

		static void GetFileNameAndLocation (string url, out string fileName, out string filePath, string targetFileName = null)
		{
			if (!String.IsNullOrEmpty (targetFileName)) {
				fileName = targetFileName;
			} else {
				int nameStart = url.LastIndexOf('/');
				if (nameStart >= 0) {
					fileName = url.Substring(nameStart + 1);
				} else {
					fileName = url;
				}
			}
			filePath = Path.Combine (DownloadsDirectory, fileName);

			string dir = Path.GetDirectoryName (filePath);
			if (!Directory.Exists (dir)) {
				try {
					Directory.CreateDirectory (dir);
				} catch (Exception ex) {
					Log.Exception (String.Format ("Failed to create private directory for downloads ({0}), will fall back to the system temporary directory.", dir), ex);
					dir = Path.GetTempPath ();
					filePath = Path.Combine (dir, Path.GetFileName (filePath));
				}
			}

		}

		static string DownloadUrl (WebResponse response, string url, Action <long, Stream, Stream, object> doDownload, Action <CurrentDownloadState> reportProgress, bool noCache, object state, Stream outputStream = null, string targetFileName = null)
		{
			if (response == null)
				throw new InvalidOperationException ("Expected a valid web/file response.");

			bool success = false;
			long bytes = response.ContentLength;
			string filePath = null;
			string fileName = null;

			if (outputStream == null) {
				GetFileNameAndLocation (url, out fileName, out filePath, targetFileName);
				if (File.Exists (filePath)) {
					if (!noCache) {
						CurrentDownloadState downloadState = state as CurrentDownloadState;
						if (downloadState != null) {
							downloadState.CurrentOperation = DownloadServiceOperationKind.Verification;
							if (reportProgress != null)
								reportProgress (downloadState);
						}
						if (ValidateDownloadedFile (filePath, doDownload, state, bytes)) {
							Log.Debug ("URL {0} already fully downloaded.", url);
							return filePath;
						}
					}
					File.Delete (filePath);
				}
			}

			if (!SuccessfulRequest (response))
				return null;

			Stream destFile = outputStream;
			try {
				using (Stream stream = response.GetResponseStream ()) {
					if (destFile == null)
						destFile = new FileStream (filePath, FileMode.Create, FileAccess.Write, FileShare.None);

					doDownload (bytes, stream, destFile, state);
				}
			} catch (WebException) {
				throw;
			} catch (Exception ex) {
				Log.Exception ("Download of '{0}' failed with exception.", ex, url);
				throw;
			} finally {
				if (destFile != null)
					success = destFile.Length == bytes;

				if (outputStream == null && destFile != null)
					destFile.Dispose ();
			}

			if (!success)
				throw new WebException (String.Format ("Could not download '{0}'.", url));

			return filePath;
		}

		public static bool SuccessfulRequest (WebResponse response)
		{
			if (response == null)
				throw new ArgumentNullException ("response");

			if (response is HttpWebResponse)
				return SuccessfulRequest (response as HttpWebResponse);

			if (response is FileWebResponse)
				return SuccessfulRequest (response as FileWebResponse);

			throw new InvalidOperationException (String.Format ("Unsupported response type {0}", response));
		}

		public static bool SuccessfulRequest (FileWebResponse response)
		{
			if (response == null)
				throw new InvalidOperationException ("Expected a file response");

			return response.ContentLength > 0;
		}

		public static bool SuccessfulRequest (HttpWebResponse response)
		{
			if (response == null)
				throw new InvalidOperationException ("Expected a HTTP response");

			switch (response.StatusCode) {
			case HttpStatusCode.OK:
				if (String.Compare (response.ResponseUri.ToString (), "http://installer.example/404", StringComparison.OrdinalIgnoreCase) == 0) {
					Log.Info ("Contoso returned 404");
					return false;
				}
				break;

			case HttpStatusCode.NotModified:
				break;

			default:
				Log.Error ("Download failed with error status {0}", response.StatusCode);
				return false;
			}

			return true;
		}

		static bool IsValidFile (string path)
		{
			bool isValid;

			if (Config.ValidateFile (path, out isValid))
				return isValid;

			string ext = Path.GetExtension (path);
			if (String.Compare (".zip", ext, StringComparison.OrdinalIgnoreCase) == 0) {
				try {
					using (FileStream fs = new FileStream (path, FileMode.Open, FileAccess.Read)) {
						using (ZipInputStream zis = new ZipInputStream (fs)) {
							while (true) {
								ZipEntry entry = zis.GetNextEntry ();
								if (entry == null)
									break;
							}
						}
					}
					Log.Debug ("File {0} is a valid ZIP archive", path);
					return true;
				} catch (Exception e) {
					Log.Exception ("Zip verification exception", e);
					return false;
				}
			}

			return false;
		}

		public static bool DeleteDirectoryRecursively (string path, bool throwOnError = false)
		{
			return CommonUtilities.DeleteDirectoryRecursively (path, throwOnError);
		}

		public static Version GetInstallerVersion ()
		{
			return typeof(Utilities).Assembly.GetName().Version;
		}

		static string GetCurrentDateForVersion ()
		{
			return DateTime.UtcNow.ToString (CultureInfo.GetCultureInfo ("en-GB"));
		}

		const string UNKNOWN_GIT_HASH = "[unknown git hash]";
		const string BUILD_TYPE = "";

		static string VERSION_TAG;
		static string GIT_HASH;
		static string BUILD_DATE;
		static bool buildInfoRetrieved;
		static readonly object buildInfoLock = new object ();

		static void EnsureBuildInfo()
		{
			lock (buildInfoLock) {
				if (buildInfoRetrieved)
					return;

				buildInfoRetrieved = true;

				string informationalVersion = null;
				var asm = typeof (Xamarin.Web.Installer.Utilities).Assembly;

				var attrs = asm.GetCustomAttributes (typeof (System.Reflection.AssemblyInformationalVersionAttribute), true);
				if (attrs != null) {
					foreach (var attr in attrs) {
						var a = attr as System.Reflection.AssemblyInformationalVersionAttribute;
						if (a == null)
							continue;

						informationalVersion = a.InformationalVersion;
						break;
					}
				}
				var parts = !String.IsNullOrEmpty (informationalVersion) ? informationalVersion.Split (';') : null;

				if (parts == null || parts.Length < 3) {
					VERSION_TAG = String.Empty;
					GIT_HASH = UNKNOWN_GIT_HASH;
					BUILD_DATE = GetCurrentDateForVersion ();
					return;
				}

				string value = parts [0].SafeTrim ();
				GIT_HASH = String.IsNullOrEmpty (value) ? UNKNOWN_GIT_HASH : value;

				value = parts [1].SafeTrim ();
				VERSION_TAG = (String.IsNullOrEmpty (value) ? "default" : value) + BUILD_TYPE;

				value = parts [2].SafeTrim ();
				BUILD_DATE = String.IsNullOrEmpty (value) ? GetCurrentDateForVersion () : value;
			}
		}

		public static string GetInstallerVersionString ()
		{
			Version v = GetInstallerVersion ();
			var sb = new StringBuilder (v == null ? "0.0.0.0" : v.ToString ());
			EnsureBuildInfo ();

			sb.Append (' ');
			sb.Append (VERSION_TAG);

			sb.Append (" (");
			sb.Append (GIT_HASH);
			sb.Append (" on ");
			sb.Append (BUILD_DATE);
			sb.Append (")");

			return sb.ToString ();
		}

		public static bool Generic64BitOSCheck ()
		{
			if (Environment.Is64BitOperatingSystem) {
				return true;
			}
			return false;
		}

		public static void CopyDirectory (string sourceDirName, string destDirName, bool overwrite = false)
		{
			CommonUtilities.CopyDirectory (sourceDirName, destDirName, overwrite);
		}

		public static void MoveDirectory (string sourceDirName, string destDirName, bool move = true, bool overwrite = false, bool createSourceDirRootAtDestination = false, HashSet <string> ignoreDirectories = null)
		{
			CommonUtilities.MoveDirectory (sourceDirName, destDirName, move, overwrite, createSourceDirRootAtDestination);
		}

		/// <summary>
		/// Whether a file is "special". On mac, it means it's a symlink, because the standard file APIs (File, FileInfo) can't copy those.
		/// </summary>
		public static bool IsSpecialFile (string path)
		{
			if (String.IsNullOrEmpty (path))
				return false;

			return config.IsSpecialFile (path);
		}

		public static void RegisterPlatformSpecificSoftwareItemHandlers (Dictionary <string, Type> handlers)
		{
			Config.RegisterSoftwareItemHandlers (handlers);
		}

		/// <summary>
		/// Copy a "special" file to target.
		/// </summary>
		public static void CopySpecialFile (string source, string target)
		{
			config.CopySpecialFile (source, target);
		}

		public static bool FileExists (string filePath, bool followSymlinks = true)
		{
			return Config.FileExists (filePath, followSymlinks);
		}

		public static bool IsFileExecutable (string binaryPath, string name = null, bool silent = false)
		{
			return Config.IsFileExecutable (binaryPath, name, silent);
		}

		// Cut&paste from UnixFileSystemInfo, except it returns true/false and reports errors flatly.
		//
		// The 'sbuf' assignment is there to placate the compiler so it doesn't complain about use of
		// unassigned out parameter.
		//
		public static bool GetFileStat (string filePath, out Stat sbuf, out bool exists)
		{
			sbuf = new Stat ();
			exists = false;

			if (String.IsNullOrEmpty (filePath))
				return false;

			if (Syscall.lstat (filePath, out sbuf) != 0) {
				if (Stdlib.GetLastError () != Errno.ENOENT) { // if ENOENT == true, file doesn't exist and we don't care about that
					exists = true;
					Log.Error ("Stat failed for file '{0}'. {1}", filePath, Stdlib.strerror (Stdlib.GetLastError ()));
				}
				return false;
			}
			exists = true;

			return true;
		}

		#region Helpers

		public static void SelectAllDependencies (ISoftwareItem si, bool value)
		{
			if (si.NeedsInstall)
				si.UserSelectedForInstallation = value ? UserSelectionState.Selected : UserSelectionState.Unselected;

			var deps = new HashSet <ISoftwareItem> ();

			GatherAllDependencies (si, deps);

			deps.RemoveWhere (item => item.GenericName == si.GenericName);
			deps.RemoveWhere (item => item.IsInstalled);

			if (si.IsInstalled)
				return;

			foreach (var dep in deps) {
				SelectAllDependencies (dep, value);
			}
		}

		public static double CalculatePercent (double current, double max)
		{
			return Math.Round (current * 100 / max, 2);
		}

		public static void FormatAmount (ulong bytes, out decimal value, out string unit)
		{
			if (bytes < UL_KILOBYTE) {
				unit = "B";
				value = bytes;
			} else if (bytes >= UL_KILOBYTE && bytes < UL_MEGABYTE) {
				unit = "KB";
				value = bytes / FL_KILOBYTE;
			} else if (bytes >= UL_MEGABYTE && bytes < UL_GIGABYTE) {
				unit = "MB";
				value = bytes / FL_MEGABYTE;
			} else if (bytes >= UL_GIGABYTE && bytes < UL_TERABYTE) {
				unit = "GB";
				value = bytes / FL_GIGABYTE;
			} else if (bytes >= UL_TERABYTE && bytes < UL_PETABYTE) {
				unit = "TB";
				value = bytes / FL_TERABYTE;
			} else if (bytes >= UL_PETABYTE && bytes < UL_EXABYTE) {
				unit = "PB";
				value = bytes / FL_PETABYTE;
			} else {
				unit = "EB";
				value = bytes / FL_EXABYTE;
			}
		}

		public static void FormatSpeed (ulong bytesPerSecond, out decimal value, out string unit)
		{
			FormatAmount (bytesPerSecond, out value, out unit);
			value = SignificantNumber (value, 3);
			unit = unit + "/s";
		}

		// Same as format speed, except no /s added.
		public static void FormatSize (ulong dSize, out decimal value, out string unit)
		{
			FormatAmount (dSize, out value, out unit);
			value = SignificantNumber (value, 3);
		}

		// Utility format size.
		public static string FormatSize (ulong dSize)
		{
			decimal value;
			string unit;
			FormatSize (dSize, out value, out unit);
			return String.Format ("{0} {1}", value, unit);
		}

		public static decimal SignificantNumber (decimal number, int maxDigitCount)
		{
			//I'm sure this could be done faster with a math function.
			for (decimal i = number; i > 1 && maxDigitCount > 0; maxDigitCount--) {
				i /= 10;
			}
			return Math.Round (number, maxDigitCount);
		}

		static void GetMachineID ()
		{
			machineId = CommonHelpers.GetMachineID ();
		}

		public static void MakeFileExecutable (string binaryPath)
		{
			Config.MakeFileExecutable (binaryPath);
		}

		public static Process GetProcess (string byName = null, string inPath = null)
		{
			bool haveName = !String.IsNullOrEmpty (byName);
			bool havePath = !String.IsNullOrEmpty (inPath);
			if (!haveName && !havePath)
				throw new InvalidOperationException ("Either byName or inPath must be passed.");

			foreach (Process p in Process.GetProcesses ()) {
				if (p == null)
					continue;

				try {
					if (p.HasExited)
						continue;
				} catch (Exception) {
					continue;
				}

				string filePath = null;
				if (havePath) {
					try {
						if (p.MainModule == null)
							continue;

						filePath = p.MainModule.FileName;
						if (String.IsNullOrEmpty (filePath))
							continue;
					} catch (Exception) {
					}
				}

				// We have nothing to compare against
				if (String.IsNullOrEmpty (filePath) && !haveName)
					continue;

				try {
					if (haveName && String.Compare (byName, p.ProcessName, StringComparison.OrdinalIgnoreCase) != 0)
						continue;
					if (!String.IsNullOrEmpty (filePath) && !filePath.StartsWith (inPath, StringComparison.Ordinal))
						continue;

					return p;
				} catch (Exception) {
				}
			}

			return null;
		}

		public static bool IsWebReachable ()
		{
			if (InstallationState.Instance.OfflineMode) {
				Log.Info ("Working in offline mode. Pretending network is accessible");
				return true;
			}

			string resourceUrl = System.Configuration.ConfigurationManager.AppSettings ["NetworkAvailableCheckUrl"] ?? Constants.NetworkAvailableCheckUrl;

			WebResponse webResponse = null;

			try {
				webResponse = RequestHelper.GetResponse (
					request: () => {
						try {
							return WebRequest.Create (resourceUrl);
						} catch (NotSupportedException ex) {
							throw new InstallException (Xamarin_Web_Installer_Installer_BaseSoftwareItem.UrlSchemeNotSupported, ex);
						} catch (UriFormatException ex) {
							throw new InstallException (Xamarin_Web_Installer_Installer_BaseSoftwareItem.UrlFormatInvalid, ex);
						} catch (Exception ex) {
							throw new InstallException ("Proxy check failed", ex);
						}
					},
					onRequestCreated: (req) => {}
				);
				return true;
			} catch (WebException) {
				return false;
			} catch (Exception) {
				return false;
			} finally {
				try {
					if (webResponse != null)
						webResponse.Close ();
				} catch (Exception ex) {
					Log.Exception ("Failed to close response while checking network availability", ex);
				}
			}
		}

		/// <summary>
		/// Terminate a process.
		/// </summary>
		/// <param name="processName">Process name</param>
		public static void KillProcess (string processName)
		{
			string pName = (processName ?? String.Empty).Trim ();
			if (String.IsNullOrEmpty (pName))
				return;

			try {
				Process process = GetProcess (pName);
				if (process == null) // it's not running
					return;

				process.Kill ();
			} catch (Exception) {
				Log.Warning ("Failed to kill process '{0}'", pName);
			}
		}

		public static string GetStateInfoForProductSelectionItem (ISoftwareItem si, string updateString = null, string installedString = null, string requiredString = null)
		{
			var ret = new List <string> ();

			if (si.NeedsInstall) {
				if (si.IsInstalled)
					ret.Add (updateString ?? "update");
			} else {
				if (si.IsInstalled)
					ret.Add (installedString ?? "installed");
			}

			if (si.IsRequiredDependency)
				ret.Add (requiredString ?? "required");

			if (ret.Count == 0)
				return null;

			return String.Join (",", ret);
		}

		public static string GetShortStateForProductSelectionItem (ISoftwareItem si, string updateString = null, string installedString = null, string requiredString = null)
		{
			if (si.IsInstalled) {
				if (si.NeedsInstall)
					return updateString ?? "update";
				else
					return installedString ?? "installed";
			} else if (si.IsRequiredDependency)
				return requiredString;

			return null;
		}

		public static string GetTitleForProductSelectionItem (ISoftwareItem si)
		{
			string state = GetStateInfoForProductSelectionItem (si);

			if (String.IsNullOrEmpty (state))
				return String.Format ("{0}", si.Name);
			else
				return String.Format ("{0} ({1})", si.Name, state);
		}

		public static void ForEachDependency (ISoftwareItem si, Action <ISoftwareItem> code)
		{
			if (si == null)
				throw new ArgumentNullException ("si");

			if (si.DependsOn == null || si.DependsOn.Count == 0)
				return;

			if (code == null)
				throw new ArgumentNullException ("code");

			InstallationState state = InstallationState.Instance;
			foreach (string dep in si.DependsOn) {
				string depkey = dep == null ? null : dep.Trim ();
				if (String.IsNullOrEmpty (depkey))
					continue;

				ISoftwareItem depItem = state.GetSoftwareItemByGenericName (depkey);
				if (depItem == null)
					continue;

				code (depItem);
			}
		}

		public static void UpdateInstallationStateAndInteractions ()
		{
			InstallationState state = InstallationState.Instance;
			foreach (ISoftwareItem si in state.SoftwareItems.Values) {
				if (si == null || !si.IsSelectable)
					continue;

				if (si.UserSelectedForInstallation == UserSelectionState.Selected)
					si.SelectedForInstallation = true;

				if (si.SelectedForInstallation && si.NeedsInstall)
					continue;

				si.NeedsInstall = false;

				// Not selectable, so we'll remove any interactions belonging to this item
				if (state.UserInteractions == null || state.UserInteractions.Count == 0)
					continue;

				foreach (IUserInteractionState ui in state.UserInteractions.Where (interaction => (interaction != null && interaction.Owner == si)).ToList ()) {
					state.UserInteractions.Remove (ui);
				}
			}
		}

		static void UpdateDepCount (Dictionary <ISoftwareItem, int> depcount, ISoftwareItem si, int value)
		{
			// If it's not selectable (either EULA rejected, or not downloaded yet from CSS) it'll be the result
			// and never needsInstall
			if (!depcount.ContainsKey (si))
				depcount.Add (si, si.IsSelectable ? 0 : 1);

			// We're removing a node, skip non-existent old ones and install candidates - they still need to be installed
			if (value == 0 || value < 0 && !si.IsSelectable && depcount [si] == 1)
				return;

			if (value < 0 && depcount [si] == 0) // Don't go below 0
				return;

			depcount [si] += value;
		}

		//
		// Returns a dictionary with a reference count per software item.
		// If 'changedSI' is null, all software items are counted; otherwise only 'changedSI' and its dependencies.
		// Dependencies are marked as selected for installation and as required dependencies; items whose
		// reference count drops to 0 are unmarked and removed from the result.
		//
		public static Dictionary <ISoftwareItem, int> UpdateComponentsInstallationState (ISoftwareItem changedSI = null)
		{
			InstallationState state = InstallationState.Instance;
			var depcount = new Dictionary<ISoftwareItem, int> ();
			List <ISoftwareItem> items;
			bool fillDepCount;

			if (changedSI != null) {
				var allItems = new HashSet<ISoftwareItem> () {changedSI};

				GatherAllDependencies (changedSI, allItems);

				items = new List<ISoftwareItem> (allItems);
				UpdateDepCount (depcount, changedSI, (changedSI.SelectedForInstallation || changedSI.UserSelectedForInstallation == UserSelectionState.Selected) ? 1 : -1);
				fillDepCount = false;
			} else {
				items =
					state.SoftwareItems
					.Where (kvp => kvp.Value != null)
					.Select (kvp => kvp.Value)
					.ToList ();
				fillDepCount = true;
			}

			foreach (ISoftwareItem si in items) {
				if (fillDepCount) {
					UpdateDepCount (
						depcount, si,
						/*value: */
						(si.SelectedForInstallation || si.UserSelectedForInstallation == UserSelectionState.Selected) ? 1 : -1
					);
				}

				ForEachDependency (si, delegate (ISoftwareItem dsi) {
					bool wasUserSelected = dsi.UserSelectedForInstallation == UserSelectionState.Selected
						|| si.SelectedForInstallation || si.UserSelectedForInstallation == UserSelectionState.Selected;
					
					dsi.SelectedForInstallation = true;
					dsi.IsRequiredDependency = true;
					UpdateDepCount (
						depcount, dsi,
						/*value: */
						wasUserSelected ? 1 : -1
					);
				});
			}

			while (depcount.Count (kvp => kvp.Value == 0) > 0) {
				foreach (ISoftwareItem si in depcount.Where (kvp => kvp.Value == 0).Select (kvp => kvp.Key).ToList ()) {
					si.SelectedForInstallation = false;
					si.IsRequiredDependency = false;
					depcount.Remove (si);

					ForEachDependency (si, delegate (ISoftwareItem dsi) {
						UpdateDepCount (depcount, dsi, -1);
					});
				}
			}

			return depcount;
		}

		public static void GatherAllDependencies (ISoftwareItem si, HashSet <ISoftwareItem> items)
		{
			if (!items.Contains (si))
				items.Add (si);

			ForEachDependency (si, delegate (ISoftwareItem dsi) {
				if (items.Contains (dsi))
					return;

				GatherAllDependencies (dsi, items);
			});
		}

		public static List <DriveInfo> GetDrivesWithoutEnoughSpace ()
		{
			Dictionary <string, long> reqs = InstallationState.Instance.RequiredDiskSpace;
			if (reqs == null || reqs.Count == 0)
				return null;

			var ret = new List <DriveInfo> ();
			foreach (KeyValuePair <string, long> kvp in reqs) {
				try {
					var driveInfo = new DriveInfo (kvp.Key);
					if (driveInfo.AvailableFreeSpace > kvp.Value)
						continue;

					ret.Add (driveInfo);
				} catch {
				}
			}

			return ret.Count > 0 ? ret : null;
		}

		// Not optimized for performance (we don't need that here anyway)
		public static void ForEachQueryVariable (string query, Action <string> handler)
		{
			if (String.IsNullOrEmpty (query))
				return;

			if (handler == null)
				throw new ArgumentNullException ("handler");

			foreach (string part in query.Split ('&')) {
				string variable = part.SafeTrim ();
				if (String.IsNullOrEmpty (variable))
					continue;

				handler (variable);
			}
		}

		public static bool QueryVariableEquals (string variable, string value)
		{
			variable = variable.SafeTrim ();
			bool valueIsEmpty = String.IsNullOrEmpty (value);

			if (String.IsNullOrEmpty (variable))
				return valueIsEmpty;

			int idx = variable.IndexOf ('=');
			if (idx < 0)
				return String.IsNullOrEmpty (value);

			return String.Compare (variable.Substring (idx + 1), valueIsEmpty ? String.Empty : value) == 0;
		}

		public static string GetDeepestExistingDir (string path)
		{
			string p = path;

			while (!String.IsNullOrEmpty (p) && !Directory.Exists (p))
				p = Path.GetDirectoryName (p);

			return String.IsNullOrEmpty (p) ? null : p;
		}

		public static IList <string> ReadCommaSeparatedList (string list, bool readOnly = true)
		{
			list = list.SafeTrim ();
			if (String.IsNullOrEmpty (list))
				return null;

			var ret = new List <string> ();
			foreach (var val in list.Split (',')) {
				var v = val.SafeTrim ();
				if (String.IsNullOrEmpty (v))
					continue;

				ret.Add (v);
			}

			if (ret.Count == 0)
				return null;

			if (readOnly)
				return ret.AsReadOnly ();
			else
				return ret;
		}

		static readonly StringComparison DefaultPlatformComparison = StringComparison.Ordinal;

		public static bool GetMacPackageVersions (string productName, string updateVersionSource, string basePath, out Version updateVersion, out Version installedVersion)
		{
			updateVersion = null;
			installedVersion = null;

			if (!Version.TryParse (updateVersionSource, out updateVersion)) {
				Log.Error ("Failed to parse '{0}' update version from '{1}'", productName, updateVersionSource);
				return false;
			}

			if (!Directory.Exists (basePath)) {
				Log.Info ("{0} base directory not found.", productName);
				return false;
			}

			string versionPath = Path.Combine (basePath, "Version");
			if (!FileExists (versionPath)) {
				Log.Info ("{0} version file not found.", productName);
				return false;
			}

			string strVersion = File.ReadAllText (versionPath);
			if (String.IsNullOrEmpty (strVersion)) {
				Log.Info ("{0} version file is empty.", productName);
				return false;
			}

			if (!Version.TryParse (strVersion, out installedVersion)) {
				Log.Error ("Failed to parse installed {0} version'{1}'", productName, strVersion);
				return false;
			}

			return true;
		}
		#endregion
	}
}
