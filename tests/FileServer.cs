// A web server for the tests on 127.0.0.1 and a free port: it serves the bytes in Files by path
// (HEAD answers with the length unless the path is Unsized, GET sends the body, or has the given
// sender send it) and answers 404 to any other path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Tests
{
	sealed class FileServer : IDisposable
	{
		readonly HttpListener listener = new HttpListener ();
		public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]> ();
		/// <summary>Paths answered without a length: the answer is sent chunked.</summary>
		public readonly HashSet<string> Unsized = new HashSet<string> ();
		public readonly string Site;
		readonly Action<string, Stream, byte[]> send;

		/// <summary>Serves Files; send, when given, writes a GET's body (path, response stream, body).</summary>
		public FileServer (Action<string, Stream, byte[]> send = null)
		{
			this.send = send ?? ((path, output, body) => output.Write (body, 0, body.Length));
			var probe = new TcpListener (IPAddress.Loopback, 0);
			probe.Start ();
			Site = $"http://127.0.0.1:{((IPEndPoint) probe.LocalEndpoint).Port}/";
			probe.Stop ();
			listener.Prefixes.Add (Site);
			listener.Start ();
			Task.Run (Serve);
		}

		public void Dispose ()
		{
			listener.Close ();
		}

		async Task Serve ()
		{
			while (listener.IsListening) {
				HttpListenerContext c;
				try {
					c = await listener.GetContextAsync ();
				} catch {
					return;
				}
				try {
					string path = c.Request.Url.AbsolutePath;
					if (Files.TryGetValue (path, out byte[] body)) {
						if (Unsized.Contains (path))
							c.Response.SendChunked = true;
						else
							c.Response.ContentLength64 = body.Length;
						if (c.Request.HttpMethod == "GET")
							send (path, c.Response.OutputStream, body);
					} else
						c.Response.StatusCode = 404;
					c.Response.Close ();
				} catch {
				}
			}
		}
	}
}
