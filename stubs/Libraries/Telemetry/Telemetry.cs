/*
 * Stand-in for Microsoft.VisualStudio.Telemetry (TelemetryService, TelemetrySession,
 * TelemetryResult), the maker's telemetry client. Nothing is sent anywhere: a session keeps the
 * operations and faults posted to it while it is started and opted in, and raises Posted for each,
 * so the host writes them to its own log.
 */
using System;
using System.Collections.Generic;

namespace Microsoft.VisualStudio.Telemetry
{
	public enum TelemetryResult
	{
		None,
		Success,
		Failure,
		UserFault,
		UserCancel
	}

	public static class TelemetryService
	{
		static readonly object sessionLock = new object ();
		static TelemetrySession defaultSession;

		public static TelemetrySession DefaultSession {
			get {
				lock (sessionLock)
					return defaultSession;
			}
		}

		/// <summary>
		/// Creates the default session on first call and returns that same session afterwards.
		/// The settings string and the application key only label the session.
		/// </summary>
		public static TelemetrySession CreateAndGetDefaultSession (string serializedSettings, string appInsightsKey)
		{
			lock (sessionLock) {
				if (defaultSession == null || defaultSession.IsDisposed)
					defaultSession = new TelemetrySession (appInsightsKey);
				return defaultSession;
			}
		}
	}

	/// <summary>
	/// One telemetry event as a session records it: an operation with its result, or a fault
	/// with its exception.
	/// </summary>
	public class TelemetryEvent : EventArgs
	{
		public TelemetryEvent (string name, bool isFault, TelemetryResult result, string description, Exception exception)
		{
			Name = name;
			IsFault = isFault;
			Result = result;
			Description = description;
			Exception = exception;
			Timestamp = DateTime.UtcNow;
		}

		public string Name { get; private set; }
		public bool IsFault { get; private set; }
		public TelemetryResult Result { get; private set; }
		public string Description { get; private set; }
		public Exception Exception { get; private set; }
		public DateTime Timestamp { get; private set; }

		public override string ToString ()
		{
			string kind = IsFault ? "fault" : "operation " + Result;
			string text = String.IsNullOrEmpty (Description) ? Name : Name + ": " + Description;
			if (Exception != null)
				text += " (" + Exception.GetType ().FullName + ": " + Exception.Message + ")";
			return kind + " " + text;
		}
	}

	public class TelemetrySession : IDisposable
	{
		/// <summary>
		/// Only the most recent events are kept, so a long run does not grow without bound.
		/// </summary>
		const int MaxKeptEvents = 1000;

		readonly List<TelemetryEvent> events = new List<TelemetryEvent> ();

		internal TelemetrySession (string appKey)
		{
			AppKey = appKey;
			SessionId = Guid.NewGuid ().ToString ("D");
		}

		public string AppKey { get; private set; }
		public string SessionId { get; private set; }
		public bool IsOptedIn { get; set; }
		public bool IsStarted { get; private set; }
		public bool IsDisposed { get; private set; }

		/// <summary>
		/// Raised for every event the session records, so the host can write it to its own log.
		/// </summary>
		public event EventHandler<TelemetryEvent> Posted;

		/// <summary>
		/// A copy of the events recorded so far.
		/// </summary>
		public IList<TelemetryEvent> Events {
			get {
				lock (events)
					return events.ToArray ();
			}
		}

		public void Start ()
		{
			if (IsDisposed)
				throw new ObjectDisposedException (nameof (TelemetrySession));
			IsStarted = true;
		}

		public void PostOperation (string operationName, TelemetryResult result, string resultSummary = null)
		{
			Record (new TelemetryEvent (operationName, false, result, resultSummary, null));
		}

		public void PostFault (string eventName, string description, Exception exceptionObject = null)
		{
			Record (new TelemetryEvent (eventName, true, TelemetryResult.Failure, description, exceptionObject));
		}

		public void Dispose ()
		{
			IsDisposed = true;
			IsStarted = false;
		}

		/// <summary>
		/// Events posted before Start, after Dispose or while the user has not opted in are
		/// dropped, as a real client would drop them.
		/// </summary>
		void Record (TelemetryEvent e)
		{
			if (String.IsNullOrEmpty (e.Name))
				throw new ArgumentException ("An event name is required.");

			if (!IsStarted || IsDisposed || !IsOptedIn)
				return;

			lock (events) {
				if (events.Count >= MaxKeptEvents)
					events.RemoveAt (0);
				events.Add (e);
			}
			Posted?.Invoke (this, e);
		}
	}
}
