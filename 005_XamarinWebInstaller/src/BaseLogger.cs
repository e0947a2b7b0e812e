/*
 * Background log writing: Enqueue puts error contexts on a concurrent queue, and a worker thread
 * started by the constructor wakes every 100 ms, drains the queue into the subclass's Write, then
 * calls Write with null. Setting Quit makes the worker do a final drain and return; since it is
 * not a background thread, the process keeps running until then. Failures inside the worker go to
 * a per-instance internal log file under the temp directory, not to the queue. Static helpers turn
 * text into trimmed, stamped lines for a shared fallback file and for per-context files.
 */
namespace Xamarin.Web.Installer
{
	using System;
	using System.Collections.Concurrent;
	using System.IO;
	using System.Text;
	using System.Threading;

	public abstract class BaseLogger : ILogger
	{
		/// <summary>
		/// Static, so it is shared by every logger; WriteFallback does nothing while it is null or
		/// empty.
		/// </summary>
		public static string FallbackLogFilePath { get; set; }

		public virtual LogErrorLevel TriggerLevel {get; set;}
		public virtual uint ID { get; set; }
		public virtual bool Quit {get; set; }
		public virtual bool LoggingImpossible { get; private set; }

		Thread worker;
		string internalErrorLogPath;
		/// <summary>
		/// Serializes appends to the internal error log, because the worker and subclasses can both
		/// call LogInternalError.
		/// </summary>
		readonly object internalErrorLock = new object ();
		/// <summary>
		/// Hands contexts from Enqueue callers on any thread to the single worker thread.
		/// </summary>
		ConcurrentQueue<IErrorContext> contextQueue = new ConcurrentQueue<IErrorContext> ();

		public BaseLogger ()
		{
			string tempPath;

			worker = new Thread (new ThreadStart (WriteWorker));
			// A foreground thread: the process cannot exit until WriteWorker returns, and it
			// returns only after Quit becomes true.
			worker.IsBackground = false;
			worker.Start ();

			// Internal logs go in an internal_logs folder under the installer temp directory. If
			// that folder cannot be created, the system temp path is used instead.
			tempPath = Path.Combine (Utilities.BaseTempDirectory, "internal_logs");
			if (!Directory.Exists (tempPath)) {
				try {
					Directory.CreateDirectory (tempPath);
				} catch {
					tempPath = Path.GetTempPath ();
				}
			}

			try {
				// The name is the runtime type name plus the current UTC ticks in hex. For
				// example, a tick count of 255 gives FileLogger.ff.log, so each instance writes
				// its own file.
				internalErrorLogPath = Path.Combine (tempPath, GetType ().Name + "." + DateTime.UtcNow.Ticks.ToString ("x") + ".log");
			} catch {
				internalErrorLogPath = null;
			}
		}

		public virtual void Enqueue (IErrorContext context)
		{
			// Null contexts are dropped, and nothing is queued once LoggingImpossible is true.
			if (context == null || LoggingImpossible)
				return;

			contextQueue.Enqueue (context);
		}

		public Thread WorkerThread {
			get {
				return worker;
			}
		}

		/// <summary>
		/// Appends the message, then the exception's full text, each split on '\n' into lines in
		/// this instance's file. Write failures, including a null path, are printed to standard
		/// error and not rethrown.
		/// </summary>
		protected virtual void LogInternalError (string message, Exception ex = null)
		{
			if (String.IsNullOrEmpty (message))
				return;

			lock (internalErrorLock) {
				try {
					File.AppendAllLines (internalErrorLogPath, message.Split (new char[] { '\n' }));
				} catch (Exception internalEx) {
					Console.Error.WriteLine ("Error while writing internal error log file. {0}", internalEx);
				}

				if (ex == null)
					return;

				try {
					File.AppendAllLines (internalErrorLogPath, ex.ToString ().Split (new char[] { '\n' }));
				} catch (Exception internalEx) {
					Console.Error.WriteLine ("Error while writing internal error log file. {0}", internalEx);
				}
			}
		}

		/// <summary>
		/// Quit is checked before each sleep, so once it is set the worker does one final flush on
		/// its next check and returns. Exceptions from a flush are logged internally, so the loop
		/// keeps running.
		/// </summary>
		void WriteWorker ()
		{
			while (true) {
				if (Quit) {
					try {
						FlushQueue ();
					} catch (Exception ex) {
						LogInternalError ("Exception while flushing message queue on quit.", ex);
					}
					return;
				}

				Thread.Sleep (100);

				try {
					FlushQueue ();
				} catch (Exception ex) {
					LogInternalError ("Exception while flushing message queue after sleep.", ex);
				}
			}
		}

		/// <summary>
		/// Drains until the queue is empty and skips failed dequeues and null entries. A context
		/// whose Write throws is logged internally, and the rest are still written. The trailing
		/// Write(null) runs after every pass, even an empty one, so Write overrides must accept
		/// null.
		/// </summary>
		void FlushQueue ()
		{
			if (!LoggingImpossible) {
				while (!contextQueue.IsEmpty) {
					IErrorContext context;

					if (!contextQueue.TryDequeue (out context) || context == null)
						continue;

					try {
						Write (context);
					} catch (Exception ex) {
						LogInternalError ("Exception while writing context.", ex);
					}
				}
			} else {
				LogInternalError ("Logging is impossible for this logger.");
			}

			Write (null);
		}

		/// <summary>
		/// Splits on Environment.NewLine, drops empty and whitespace-only lines, and writes each
		/// trimmed line as an optional UTC stamp, then the level in brackets, then the text. For
		/// example, "a", a blank line and " b " give two lines ending in "a" and "b". Text must not
		/// be null.
		/// </summary>
		public static void WriteLogLines (LogErrorLevel level, string text, StreamWriter sw, bool noTimeStamp = false)
		{
			string[] lines = text.Split (lineSplit, StringSplitOptions.RemoveEmptyEntries);

			foreach (string line in lines) {
				string trimmedLine = line.Trim ();
				if (String.IsNullOrEmpty (trimmedLine))
					continue;
				if (!noTimeStamp)
					WriteLogStamp (sw);
				sw.Write ("[{0}] ", level);
				sw.WriteLine (trimmedLine);
			}
		}

		/// <summary>
		/// Appends under one static lock shared by all loggers, opening and closing the file on
		/// each call. Failures to create the folder or to write are printed to standard error and
		/// swallowed; a folder failure still leads to a write attempt.
		/// </summary>
		public static void WriteFallback (LogErrorLevel level, string message, bool noTimeStamp = false)
		{
			string fallbackLogFilePath = FallbackLogFilePath;

			if (String.IsNullOrEmpty (fallbackLogFilePath))
				return;

			string dir = Path.GetDirectoryName (fallbackLogFilePath);

			lock (fallbackLogFileLock) {
				try {
					if (!Directory.Exists (dir))
						Directory.CreateDirectory (dir);
				} catch (Exception ex) {
					Console.Error.WriteLine (ex);
				}

				try {
					using (StreamWriter sw = new StreamWriter (fallbackLogFilePath, true, Encoding.UTF8)) {
						WriteLogLines (level, message, sw, noTimeStamp);
					}
				} catch (Exception ex) {
					Console.Error.WriteLine (ex);
				}
			}
		}

		/// <summary>
		/// When DataIsFilePath is set, Data names a file and its whole contents are returned, or
		/// null if the file does not exist. Otherwise Data is the text itself. Null or empty Data
		/// gives null.
		/// </summary>
		public static string GetTextFromContext (IErrorContext context)
		{
			if (context == null)
				return null;

			string ret = context.Data;

			if (String.IsNullOrEmpty (ret))
				return null;

			if (context.DataIsFilePath) {
				if (!File.Exists (ret))
					return null;

				return File.ReadAllText (ret);
			}

			return ret;
		}

		/// <summary>
		/// Creates an empty file first when none exists, turning any failure there into
		/// CannotWriteLogFileException, so a context with no text still leaves an empty file
		/// behind. The append opens with FileShare.None, so a concurrent open of the same file
		/// fails with an IOException from File.Open. Text read from a file is written without
		/// timestamps.
		/// </summary>
		public static void WriteContextToFile (IErrorContext context, string filePath)
		{
			if (context == null || String.IsNullOrEmpty (filePath))
				return;

			FileStream fs = null;
			if (!File.Exists (filePath)) {
				try {
					using (fs = File.Open (filePath, FileMode.Create, FileAccess.Write, FileShare.None)) {}
				} catch {
					throw new CannotWriteLogFileException ();
				}
				fs = null;
			}

			string data = GetTextFromContext (context);
			if (data == null)
				return;

			fs = File.Open (filePath, FileMode.Append, FileAccess.Write, FileShare.None);
			using (StreamWriter sw = new StreamWriter (fs, Encoding.UTF8)) {
				WriteLogLines (context.Level, data, sw, context.DataIsFilePath);
				sw.Flush ();
			}
		}

		static void WriteLogStamp (StreamWriter sw)
		{
			// Pads month, day, hour, minute and second to two digits and milliseconds to three, so
			// 7:05:03 plus 9 ms reads 07:05:03.009. The year is not padded, and the time is UTC.
			DateTime dtNow = DateTime.UtcNow;

			// Good old D2 - 2 decimal digits
			sw.Write ("[{0}-{1}-{2} {3}:{4}:{5}.{6:D3}] ", dtNow.Year, dtNow.Month.ToString ("D2"), dtNow.Day.ToString ("D2"), dtNow.Hour.ToString ("D2"), dtNow.Minute.ToString ("D2"), dtNow.Second.ToString ("D2"), dtNow.Millisecond);
		}

		/// <summary>
		/// The worker calls this for each dequeued context, and with null at the end of every flush
		/// pass.
		/// </summary>
		protected abstract void Write (IErrorContext context);
		static readonly object fallbackLogFileLock = new object ();
		static readonly string[] lineSplit = new string[] { Environment.NewLine };

		protected class CannotWriteLogFileException : Exception
		{
			public CannotWriteLogFileException()
			{
			}
		}
	}
}
