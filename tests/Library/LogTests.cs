/*
 * Checks that Log messages go to the program's install log and to any extra logger at or above its
 * TriggerLevel. The log paths are rooted in the collection's temporary home. It also checks that
 * anonymization mappings replace paths, and that a malformed format string becomes a warning.
 * QuitWriters flushes everything before the files are read. The mapping is removed afterwards
 * because Log is shared with the other tests.
 */
using System;
using System.IO;

using Xamarin.Installer.Common;
using Xamarin.Web.Installer;
using Xunit;

namespace Tests.Library
{
	[Collection ("Installer")]
	public class LogTests
	{
		readonly LibraryHome home;

		public LogTests (LibraryHome home)
		{
			this.home = home;
		}

		[Fact]
		public void MessagesReachTheInstallLogAndLoggersAtOrAboveTheirLevel ()
		{
			// This registers the program's own loggers; LogFilePath is expected under Library/Logs
			// in the home.
			Utilities.CreateAndRegisterLoggers ();
			string installLog = Utilities.LogFilePath;
			string faultsLog = Path.Combine (home.Root, "faults", "faults.txt");
			// With an Exception trigger level, this logger must receive only the exception
			// message.
			Log.RegisterLogger (new FileLogger (faultsLog) { TriggerLevel = LogErrorLevel.Exception });
			// A fresh id per run keeps these lines apart from other tests' lines in the shared
			// install log.
			string id = Guid.NewGuid ().ToString ("N");
			string userPath = Path.Combine (home.Root, id);
			// Any occurrence of userPath in a message is written as <USER_HOME>.
			Log.AnonymizationMappings [userPath] = "<USER_HOME>";

			Log.Debug ("debug {0}", id);
			Log.Info ("info {0} in {1}", id, userPath);
			// The unclosed brace is logged as "Invalid format" at Warning level, not thrown.
			Log.Warning ("warning {0", id);
			Log.Error ("error {0}", id);
			var context = new LoggerErrorContext ();
			// Two messages with the same context object must both be logged.
			Log.Info ("first {0}", context, id);
			Log.Info ("second {0}", context, id);
			Log.Exception ("exception {0}", new InvalidOperationException ("boom"), id);
			// Quitting at once still writes out every message logged before it.
			Log.QuitWriters ();
			Log.AnonymizationMappings.TryRemove (userPath, out _);

			Assert.StartsWith (Path.Combine (home.Root, "Library", "Logs"), installLog);
			string all = File.ReadAllText (installLog);
			Assert.Matches (@"(?m)^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}\] \[Debug\] debug " + id + "$", all);
			Assert.Contains ("[Info] info " + id + " in <USER_HOME>", all);
			Assert.DoesNotContain (userPath, all);
			Assert.Contains ("[Warning] Invalid format: warning {0", all);
			Assert.Contains ("[Error] error " + id, all);
			Assert.Contains ("[Info] first " + id, all);
			Assert.Contains ("[Info] second " + id, all);
			Assert.Contains ("[Exception] System.InvalidOperationException: boom", all);

			string faults = File.ReadAllText (faultsLog);
			Assert.Contains ("[Exception] exception " + id, faults);
			Assert.DoesNotContain ("[Error]", faults);
			Assert.DoesNotContain ("[Warning]", faults);
		}
	}
}
