/*
 * Downloads queued work items one batch at a time on the thread that calls Run, until the
 * installation's cancellation token fires. Each pass drains the shared queue, adds up the expected
 * sizes, sorts by Priority and fetches each URL through Utilities.DownloadUrl, which hands the
 * streams back to DoDownload. DoDownload adds to the shared byte counters, a one-second timer
 * turns them into a speed, and a stopwatch limits progress events to about one per second.
 * Failures are posted to ErrorService and set a flag in InstallationState, and each attempted item
 * is finished through its Done method.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Xamarin.Web.Installer
{
	public class DownloadService : IDisposable
	{
		/// <summary>
		/// The only instance; the constructor is private, so all access goes through Instance.
		/// </summary>
		static DownloadService instance = new DownloadService ();
		Timer timer;
		/// <summary>
		/// Run creates it and restarts it for each item, and DoDownload uses it to space progress
		/// events, so it must exist before any download starts.
		/// </summary>
		Stopwatch watch = null;

		/// <summary>
		/// Byte totals for the current run of batches, written by the download thread and read by
		/// the timer callback and the progress events.
		/// </summary>
		ulong totalToDownload;
		ulong downloadedSoFar;
		ulong previousDownloadedSoFar;
		/// <summary>
		/// Bytes counted in the last timer second. It is accessed with Interlocked because the
		/// timer callback runs on a thread-pool thread.
		/// </summary>
		long  bytesPerSecond;

		DownloadService ()
		{
			DownloadItems = new ConcurrentQueue<DownloadServiceWorkItem> ();

			totalToDownload           = 0;
			downloadedSoFar           = 0;
			previousDownloadedSoFar   = 0;
			bytesPerSecond            = 0;
		}

		~DownloadService ()
		{
			Dispose (false);
		}

		public static DownloadService Instance {
			get {
				return instance;
			}
		}

		public event EventHandler<DownloadServiceStatusUpdateEventArgs> StatusUpdate;
		public event EventHandler<DownloadServiceProgressUpdateEventArgs> ProgressUpdate;
		public event EventHandler<DownloadServiceProgressUpdateEventArgs> DownloadStart;
		public event EventHandler<DownloadServiceProgressUpdateEventArgs> DownloadEnd;

		public ConcurrentQueue<DownloadServiceWorkItem> DownloadItems { get; private set; }
		public bool InProgress { get; private set; }
		public ulong TotalToDownload {
			get {
				return totalToDownload;
			}
		}
		public int TotalComponentsToDownloadCount { get; private set; }

		/// <summary>
		/// The timer fires every 1000 ms, so the delta is bytes per second. For example, a count of
		/// 5,000,000 at the previous tick and 6,200,000 now gives 1,200,000.
		/// </summary>
		void DownloadTimerTick (object state)
		{
			Interlocked.Exchange (ref bytesPerSecond, (long)(downloadedSoFar - previousDownloadedSoFar));
			previousDownloadedSoFar = downloadedSoFar;
		}

		/// <summary>
		/// Orders by Priority from smallest to largest, with nulls first, so an item with Priority
		/// 1 downloads before one with Priority 5.
		/// </summary>
		int CompareWorkItemsByPriority (DownloadServiceWorkItem a, DownloadServiceWorkItem b)
		{
			if (a == null) {
				if (b == null)
					return 0;
				return -1;
			}

			if (b == null)
				return 1;

			return a.Priority.CompareTo (b.Priority);
		}

		internal void Run ()
		{
			Log.Debug ("Download service starting.");

			// This loop tests the token only at the top of each pass, so it does not stop a batch
			// that is already under way.
			CancellationToken cancellationToken = InstallationState.Instance.CancellationToken;
			ConcurrentQueue<DownloadServiceWorkItem> queue = DownloadItems;
			if (queue == null) {
				Log.Debug ("Download queue does not exist");
				return;
			}

			// Taken once from the raw queue count, before duplicates and URL-less items are
			// filtered out, and not updated by later passes.
			TotalComponentsToDownloadCount = queue.Count;
			List<DownloadServiceWorkItem> items = new List<DownloadServiceWorkItem> ();
			watch = new Stopwatch ();

			totalToDownload           = 0;
			downloadedSoFar           = 0;
			previousDownloadedSoFar   = 0;

			while (!cancellationToken.IsCancellationRequested) {
				items.Clear ();

				// We sort items in every loop iteration because the queue can change at any point during execution
				DownloadServiceWorkItem item;
				// Items queued while this batch downloads are picked up on the next pass.
				while (queue.TryDequeue (out item)) {
					// Contains compares by reference here, so the same instance queued twice in
					// one drain is downloaded once.
					if (item == null || items.Contains (item))
						continue;

					List<DownloadItemUrl> urls = item.Urls;
					if (urls == null || urls.Count == 0)
						continue;

					// Counts null or blank URL entries. An item whose entries are all blank is
					// dropped here and never reaches Done.
					int blankUrls = 0;
					foreach (DownloadItemUrl itemUrl in urls) {
						if (itemUrl == null || String.IsNullOrEmpty (itemUrl.Url)) {
							blankUrls += 1;
							continue;
						}

						// Each URL's size is looked up before any download starts, so progress
						// events can report a total for the whole pass.
						totalToDownload += Utilities.GetDownloadSize (itemUrl.Url, quiet: false, headers: itemUrl.Headers, cookies: itemUrl.Cookies);
					}
					if (blankUrls < urls.Count)
						items.Add (item);
				}

				if (items.Count > 0) {
					items.Sort (CompareWorkItemsByPriority);
					bool firstDownload = true;

					try {
						// Ticks immediately and then every second while the batch runs. The
						// finally block disposes it and raises DownloadEnd even if the loop
						// throws.
						timer = new Timer (DownloadTimerTick, null, 0, 1000);
						foreach (DownloadServiceWorkItem batchItem in items) {
							if (batchItem == null)
								continue;

							// Because the stopwatch restarts for each item, the first throttled
							// progress event of an item comes about a second after it starts,
							// apart from the one DownloadItem raises at once.
							watch.Restart ();
							batchItem.IsInProgress = true;
							// Only the first item of a pass raises DownloadStart.
							DownloadItem (batchItem, firstDownload);

							if (firstDownload)
								firstDownload = false;
						}
					} finally {
						timer.Dispose ();
						timer = null;
						OnDownloadEnd ();
					}

					// The counters reset only when nothing new was queued during the batch.
					// Otherwise the next pass keeps adding to them, so progress spans back-to-back
					// batches.
					if (queue.IsEmpty) {
						totalToDownload           = 0;
						downloadedSoFar           = 0;
						previousDownloadedSoFar   = 0;
					}
				}

				// Polls every 100 ms while idle.
				Thread.Sleep(100);
			}

			Log.Debug ("Download service terminating.");
		}

		/// <summary>
		/// Downloads each non-blank URL of the item in order and stops at the first exception, so
		/// later URLs are not attempted. downloadedFilePaths maps each finished URL to the path
		/// DownloadUrl returned. It goes to Done even after a failure, holding only the URLs that
		/// completed.
		/// </summary>
		void DownloadItem (DownloadServiceWorkItem item, bool firstDownload)
		{
			Exception downloadException = null;
			Dictionary<string, string> downloadedFilePaths = new Dictionary<string, string> (StringComparer.Ordinal);
			bool success = true;
			string failedUrl = null;
			string errorSummary = null;
			string errorDetail = null;

			try {
				if (firstDownload)
					OnDownloadStart ();

				CurrentDownloadState state = new CurrentDownloadState {
					Item = item
				};

				OnProgressUpdate (state);

				foreach (DownloadItemUrl itemUrl in item.Urls) {
					string url = itemUrl == null ? null : itemUrl.Url;
					if (String.IsNullOrEmpty (url))
						continue;

					// Recorded before each attempt so the error text can name the URL that failed.
					// It stays null only if the failure comes before any URL is tried.
					failedUrl = url;
					state.Url = url;

					downloadedFilePaths [url] = Utilities.DownloadUrl (url, DoDownload, OnProgressUpdate, targetFileName: itemUrl.DestinationFileName, state: state, headers: itemUrl.Headers, cookies: itemUrl.Cookies);
				}
			} catch (WebException wex) {
				// Web failures get the formatted reason in both texts, while other exceptions get
				// text without one. With no failed URL there is only a summary and no detail text.
				string message = Utilities.FormatWebExceptionReason (wex);
				if (!String.IsNullOrEmpty (failedUrl)) {
					errorSummary = String.Format(
						Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_DownloadService.Error_DownloadingFromServerWithReason,
						Utilities.GetShortServerName (failedUrl),
						item.ClientName,
						message
					);
					errorDetail = String.Format(
						Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_DownloadService.Error_DownloadingFromServerDetailWithReason,
						failedUrl,
						item.ClientName,
						message
					);
					Log.Exception ("Error downloading URL '{0}' requested by '{1}, web exception was thrown. {2}", wex, failedUrl, item.ClientName, message);
				} else {
					errorSummary = String.Format(
						Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_DownloadService.Error_DownloadingWithReason,
						item.ClientName,
						message
					);
					Log.Exception ("Error while downloading one of the URLs requested by '{0}', web exception was thrown. {1}", wex, item.ClientName, message);
				}
				downloadException = wex;
				success           = false;
			} catch (Exception ex) {
				if (!String.IsNullOrEmpty (failedUrl)) {
					errorSummary = String.Format(
						Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_DownloadService.Error_DownloadingFromServer,
						Utilities.GetShortServerName (failedUrl),
						item.ClientName
					);
					errorDetail = String.Format(
						Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_DownloadService.Error_DownloadingFromServerDetail,
						failedUrl,
						item.ClientName
					);
					Log.Exception ("Error downloading URL '{0}' requested by '{1}, exception was thrown.", ex, failedUrl, item.ClientName);
				} else {
					errorSummary = String.Format(
						Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_DownloadService.Error_Downloading,
						item.ClientName
					);
					Log.Exception ("Error while downloading one of the URLs requested by '{0}', exception was thrown.", ex, item.ClientName);
				}
				downloadException = ex;
				success           = false;
			}

			// The error is posted first and the shared DownloadFailure flag set next; Done still
			// runs afterwards with success false.
			if (!success) {
				ErrorService.Instance.Post (errorSummary, ErrorLocation.DownloadService, downloadException, errorDetail);
				InstallationState.Instance.DownloadFailure = true;
			}

			// Done raises the item's Completed event, so exceptions from its handlers land here
			// and also count as a download failure.
			try {
				item.Done (success, downloadedFilePaths, downloadException);
			} catch (Exception ex) {
				Log.Exception ("Failed to finalize download requested by '{0}'.", ex, item.ClientName);
				ErrorService.Instance.Post (
					String.Format(
						Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_DownloadService.Error_ItemDone,
						item.ClientName
					),
					ErrorLocation.DownloadService,
					ex
				);
				InstallationState.Instance.DownloadFailure = true;
			}
		}

		/// <summary>
		/// Callback for Utilities.DownloadUrl. It copies the response into the output stream in
		/// reads of up to 16 KB and adds each read to downloadedSoFar. A negative length is treated
		/// as 0.
		/// </summary>
		void DoDownload (long totalBytes, Stream responseStream, Stream outputStream, object state)
		{
			if (totalBytes < 0)
				totalBytes = 0;

			CurrentDownloadState downloadState = state as CurrentDownloadState;
			if (downloadState != null) {
				downloadState.CurrentDownloadSize = (ulong) totalBytes;
				downloadState.CurrentOperation = DownloadServiceOperationKind.Download;
			}

			// When either stream is missing, nothing is copied and the whole reported size counts
			// as downloaded at once.
			if (responseStream == null || outputStream == null) {
				downloadedSoFar += (ulong) totalBytes;
				OnProgressUpdate (downloadState);
				return;
			}

			// For example, a 40,000-byte body can take reads of 16,384, 16,384 and 7,232 bytes
			// before Read returns 0.
			byte[] buffer = new byte[16 * 1024];
			int bufferSize = buffer.Length;
			int bytesRead = 0;

			do {
				bytesRead = responseStream.Read (buffer, 0, bufferSize);
				if (bytesRead <= 0)
					break;
				downloadedSoFar += (ulong) bytesRead;
				outputStream.Write (buffer, 0, bytesRead);
				// Progress events are raised here at most about once per second of stopwatch time,
				// so a download that finishes sooner raises none from this loop.
				if (watch.ElapsedMilliseconds >= 1000) {
					OnProgressUpdate (downloadState);
					watch.Restart ();
				}
			} while (true);
		}

		void OnStatusUpdate (string message, Exception ex = null)
		{
			if (StatusUpdate == null)
				return;

			try {
				StatusUpdate (this, new DownloadServiceStatusUpdateEventArgs { Message = message, Exception = ex });
			} catch (Exception ex2) {
				Log.Exception ("Download status update handler threw an exception.", ex2);
			}
		}

		void OnDownloadStart ()
		{
			InProgress = true;
			if (DownloadStart == null)
				return;

			try {
				DownloadStart (this, new DownloadServiceProgressUpdateEventArgs { Start = true });
			} catch (Exception ex) {
				Log.Exception ("Download start notification handler failed with exception.", ex);
			}
		}

		void OnDownloadEnd ()
		{
			InProgress = false;
			if (DownloadEnd == null)
				return;

			try {
				DownloadEnd (this, new DownloadServiceProgressUpdateEventArgs { End = true });
			} catch (Exception ex) {
				Log.Exception ("Download start notification handler failed with exception.", ex);
			}
		}

		/// <summary>
		/// Reuses one event-args object per download state and overwrites its fields, so a handler
		/// that keeps the object later sees newer values. Handler exceptions are logged and not
		/// passed on.
		/// </summary>
		void OnProgressUpdate (CurrentDownloadState state)
		{
			if (ProgressUpdate == null)
				return;

			try {
				if (state.EventArgs == null)
					state.EventArgs = new DownloadServiceProgressUpdateEventArgs ();

				state.EventArgs.Downloaded = downloadedSoFar;
				state.EventArgs.TotalToDownload = totalToDownload;
				state.EventArgs.Speed = (ulong) Interlocked.Read (ref bytesPerSecond);

				state.EventArgs.Url = state.Url;
				state.EventArgs.UrlDownloadSize = state.CurrentDownloadSize;
				state.EventArgs.Item = state.Item;
				state.EventArgs.Operation = state.CurrentOperation;

				ProgressUpdate (this, state.EventArgs);
			} catch (Exception ex) {
				Log.Exception ("Download progress update handler failed with exception.", ex);
			}
		}

		public void Dispose ()
		{
			Dispose (true);
			GC.SuppressFinalize (this);
		}

		/// <summary>
		/// Only the timer is released, and only on an explicit Dispose call; the finalizer path
		/// does nothing.
		/// </summary>
		protected virtual void Dispose (bool disposing)
		{
			if (!disposing)
				return;

			if (timer != null) {
				try {
					timer.Dispose ();
					timer = null;
				} catch (Exception ex) {
					Log.Exception ("Failed to dispose download service timer.", ex);
				}
			}
		}
	}

	/// <summary>
	/// Start is set only on the DownloadStart args and End only on the DownloadEnd args; progress
	/// events carry neither.
	/// </summary>
	public class DownloadServiceProgressUpdateEventArgs : EventArgs {
		public ulong TotalToDownload { get; internal set; }
		public ulong Downloaded { get; internal set; }
		public ulong Speed { get; internal set; }
		public DownloadServiceWorkItem Item { get; internal set; }

		public string Url { get; internal set; }
		public ulong UrlDownloadSize { get; internal set; }
		public bool Start { get; internal set; }
		public bool End { get; set; }
		public DownloadServiceOperationKind Operation { get; set; }
	}

	public class DownloadServiceStatusUpdateEventArgs : EventArgs {
		public Exception Exception { get; internal set; }
		public string Message { get; internal set; }
	}
}
