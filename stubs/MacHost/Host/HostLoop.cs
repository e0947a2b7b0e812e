// Stand-in for the macOS host framework (headless, renders nothing).
// The main thread's work queue and the reader of user commands from standard input.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace MacHost
{
	/// <summary>
	/// The application's main thread: a queue of actions pumped by <see cref="Run"/>, fed by
	/// InvokeOnMainThread/BeginInvokeOnMainThread and by the lines a user types on standard input.
	/// </summary>
	public static class HostLoop
	{
		static readonly BlockingCollection<Action> queue = new BlockingCollection<Action> ();
		static readonly BlockingCollection<string> inputLines = new BlockingCollection<string> ();
		static int mainThreadId = Thread.CurrentThread.ManagedThreadId;
		static int modalDepth;
		static bool readerStarted;
		static readonly object readerLock = new object ();

		/// <summary>True once Terminate has been accepted; Run returns then.</summary>
		public static bool Terminated { get; internal set; }

		public static bool IsMainThread => Thread.CurrentThread.ManagedThreadId == mainThreadId;

		/// <summary>The calling thread becomes the main thread (NSApplication.Init does this).</summary>
		internal static void ClaimMainThread ()
		{
			mainThreadId = Thread.CurrentThread.ManagedThreadId;
		}

		internal static void Invoke (Action action)
		{
			if (action == null)
				return;
			if (IsMainThread || Terminated) {
				action ();
				return;
			}
			using (var done = new ManualResetEventSlim ()) {
				queue.Add (() => {
					try {
						action ();
					} finally {
						done.Set ();
					}
				});
				done.Wait ();
			}
		}

		internal static void BeginInvoke (Action action)
		{
			if (action != null)
				queue.Add (action);
		}

		/// <summary>Pumps the main-thread queue and the user's commands until Terminate.</summary>
		public static void Run ()
		{
			StartInputReader ();
			while (!Terminated) {
				Action action;
				if (queue.TryTake (out action, 500))
					RunSafely (action);
			}
		}

		/// <summary>
		/// Like AppKit's reportException: an exception thrown by main-thread work is printed and
		/// the loop goes on.
		/// </summary>
		internal static void RunSafely (Action action)
		{
			try {
				action ();
			} catch (Exception ex) {
				Console.Error.WriteLine ("[host] exception on the main thread: {0}", ex);
			}
		}

		internal static void StartInputReader ()
		{
			lock (readerLock) {
				if (readerStarted)
					return;
				readerStarted = true;
			}
			var reader = new Thread (ReadInput) { IsBackground = true, Name = "host stdin reader" };
			reader.Start ();
		}

		static void ReadInput ()
		{
			while (true) {
				string line;
				try {
					line = Console.In.ReadLine ();
				} catch (Exception) {
					line = null;
				}
				if (line == null) {
					inputLines.CompleteAdding ();
					return;
				}
				inputLines.Add (line);
				queue.Add (ProcessInput);
			}
		}

		/// <summary>
		/// Runs the next command typed, unless a modal dialog is waiting for it. One line per call,
		/// so work queued for the main thread in between runs in order with the user's commands.
		/// </summary>
		static void ProcessInput ()
		{
			string line;
			if (Volatile.Read (ref modalDepth) == 0 && !Terminated && inputLines.TryTake (out line))
				Commands.Execute (line);
		}

		/// <summary>
		/// Reads the user's answer to a modal dialog. On the main thread the queue keeps being
		/// pumped meanwhile, as a modal session would. Returns null when standard input has ended.
		/// </summary>
		internal static string ReadModalLine ()
		{
			StartInputReader ();
			Interlocked.Increment (ref modalDepth);
			try {
				while (true) {
					string line;
					if (inputLines.TryTake (out line))
						return line;
					if (inputLines.IsCompleted)
						return null;
					if (IsMainThread) {
						Action action;
						if (queue.TryTake (out action, 200))
							RunSafely (action);
					} else if (inputLines.TryTake (out line, 200)) {
						return line;
					}
				}
			} finally {
				Interlocked.Decrement (ref modalDepth);
				// Lines typed after the answer are run as commands.
				queue.Add (ProcessInput);
			}
		}
	}
}
