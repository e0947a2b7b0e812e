/*
 * Exercises the library's download paths against a FileServer whose sender records each GET path
 * and sends each body in two halves. DownloadService runs queued work items through TasksManager
 * and raises progress, start and end events. Utilities.GetDownloadSize sums the lengths the server
 * reports. Utilities.DownloadUrl returns an archive already in the downloads folder. All of these
 * are singletons shared with the other Installer tests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;

using Xamarin.Installer.Common;
using Xamarin.Web.Installer;
using Xunit;

namespace Tests.Library
{
	[Collection ("Installer")]
	public class DownloadTests : IDisposable
	{
		readonly FileServer server;
		readonly Dictionary<string, byte[]> files;
		/// <summary>
		/// This records the order of GET requests only; a 404 never reaches the sender, so missing
		/// paths are absent.
		/// </summary>
		readonly ConcurrentQueue<string> gets = new ConcurrentQueue<string> ();
		readonly string site;

		public DownloadTests ()
		{
			server = new FileServer (SendInHalves);
			files = server.Files;
			site = server.Site;
		}

		public void Dispose ()
		{
			server.Dispose ();
		}

		// Half now, half a little over a second later for /slow*, so progress is reported midway.
		void SendInHalves (string path, Stream output, byte[] body)
		{
			gets.Enqueue (path);
			// Flushing sends the first half before the pause, so a progress report can fall
			// between the halves.
			output.Write (body, 0, body.Length / 2);
			output.Flush ();
			if (path.StartsWith ("/slow"))
				Thread.Sleep (1200);
			output.Write (body, body.Length / 2, body.Length - body.Length / 2);
		}

		/// <summary>
		/// Each byte is i * seed truncated to 8 bits, for example seed 7 and i 37 give 259, stored
		/// as 3.
		/// </summary>
		static byte[] Bytes (int n, byte seed) => Enumerable.Range (0, n).Select (i => (byte) (i * seed)).ToArray ();

		[Fact]
		public void ServiceDownloadsQueuedItemsByPriorityAndReportsFailures ()
		{
			// 40000 + 3000 bytes gives the 43000 total that every progress report must carry.
			files ["/slow.bin"] = Bytes (40000, 7);
			files ["/second.bin"] = Bytes (3000, 3);
			// Bad is queued first, but the GET order shows good fetched first, so the lower
			// Priority value goes first.
			var good = new DownloadServiceWorkItem { ClientName = "good", Priority = 1,
				Urls = new List<DownloadItemUrl> { new DownloadItemUrl { Url = site + "slow.bin", DestinationFileName = "renamed.bin" } } };
			// second.bin exists, missing.bin answers 404, and never.bin is never requested.
			var bad = new DownloadServiceWorkItem { ClientName = "bad", Priority = 2, Urls = new List<DownloadItemUrl> {
				new DownloadItemUrl { Url = site + "second.bin" }, new DownloadItemUrl { Url = site + "missing.bin" }, new DownloadItemUrl { Url = site + "never.bin" } } };
			// This is signalled once by each item's Completed event.
			var finished = new CountdownEvent (2);
			good.Completed += (s, e) => finished.Signal ();
			bad.Completed += (s, e) => finished.Signal ();
			var progress = new ConcurrentQueue<(string client, string url, ulong done, ulong total, ulong size)> ();
			int starts = 0, ends = 0;
			DownloadService service = DownloadService.Instance;
			service.ProgressUpdate += (s, e) => progress.Enqueue ((e.Item.ClientName, e.Url, e.Downloaded, e.TotalToDownload, e.UrlDownloadSize));
			service.DownloadStart += (s, e) => Interlocked.Increment (ref starts);
			service.DownloadEnd += (s, e) => Interlocked.Increment (ref ends);
			service.DownloadItems.Enqueue (bad);
			service.DownloadItems.Enqueue (good);

			// The program sets the manager's service in Start, which also checks a remote host.
			typeof (TasksManager).GetProperty ("DownloadService").SetValue (TasksManager.Instance, service);
			Assert.True (TasksManager.Instance.StartDownloads ());
			// Stop runs before the assertion so the service halts even on a timeout.
			bool done = finished.Wait (TimeSpan.FromSeconds (60));
			TasksManager.Instance.Stop ();
			Assert.True (done);

			Assert.True (good.DownloadSuccessful);
			string saved = good.DownloadedFilePaths [site + "slow.bin"];
			Assert.Equal (Path.Combine (Utilities.DownloadsDirectory, "renamed.bin"), saved);
			Assert.Equal (files ["/slow.bin"], File.ReadAllBytes (saved));
			Assert.Equal (new[] { "/slow.bin", "/second.bin" }, gets);

			// Sizes come from the server before any download; bytes add up across the items.
			Assert.All (progress, p => Assert.Equal (43000ul, p.total));
			Assert.Contains (progress, p => p.url == site + "slow.bin" && p.size == 40000 && p.done > 0 && p.done < 40000);
			// The first report for bad already counts good's 40000 bytes.
			Assert.Equal (40000ul, progress.First (p => p.client == "bad").done);
			// The whole run raises one start and one end, not one per item.
			Assert.Equal ((1, 1), (starts, ends));

			// The failing item stops at the first missing file and keeps what it got before it.
			Assert.False (bad.DownloadSuccessful);
			Assert.Equal (WebExceptionStatus.ProtocolError, Assert.IsType<WebException> (bad.DownloadException).Status);
			Assert.Equal (new[] { site + "second.bin" }, bad.DownloadedFilePaths.Keys);
			Assert.True (InstallationState.Instance.DownloadFailure);
			ErrorContext error = Assert.Single (InstallationState.Instance.PostedErrors, e => e.Location == ErrorLocation.DownloadService);
			Assert.Contains (site + "missing.bin", error.ErrorDetail);
		}

		[Fact]
		public void SizeTheServerLeavesOutCountsAsNothing ()
		{
			// The same 10 bytes are served twice; the unsized path is sent chunked, with no
			// Content-Length.
			files ["/sized.bin"] = files ["/unsized.bin"] = Bytes (10, 1);
			server.Unsized.Add ("/unsized.bin");

			Assert.Equal (0ul, Utilities.GetDownloadSize (site + "unsized.bin"));
			// 10 from the sized file plus 0 from the unsized one.
			Assert.Equal (10ul, Utilities.GetDownloadSize (new[] { site + "sized.bin", site + "unsized.bin" }.Select (u => new DownloadItemUrl { Url = u })));
		}

		[Fact]
		public void ArchiveAlreadyDownloadedIsKeptEvenWhenTheServerFails ()
		{
			// This zip sits in the downloads folder before any request; the server holds different
			// bytes of the same length.
			string cached = Path.Combine (Utilities.DownloadsDirectory, "cached.zip");
			Directory.CreateDirectory (Utilities.DownloadsDirectory);
			using (var zip = ZipFile.Open (cached, ZipArchiveMode.Create))
				zip.CreateEntry ("a.txt");
			byte[] kept = File.ReadAllBytes (cached);
			files ["/cached.zip"] = Bytes (kept.Length, 5);
			long reported = -1;
			// The delegate records the size it is given and copies only when a source stream is
			// passed.
			Action<long, Stream, Stream, object> copy = (size, from, to, state) => { reported = size; from?.CopyTo (to); };

			// The file still holds the zip, not the server's bytes, and the reported size equals
			// its length.
			Assert.Equal (cached, Utilities.DownloadUrl (site + "cached.zip", copy));
			Assert.Equal (kept, File.ReadAllBytes (cached));
			Assert.Equal (kept.Length, reported);

			// This path answers 404, yet the cached file is returned and left as it was.
			Assert.Equal (cached, Utilities.DownloadUrl (site + "gone/cached.zip", copy));
			Assert.Equal (kept, File.ReadAllBytes (cached));
		}
	}
}
