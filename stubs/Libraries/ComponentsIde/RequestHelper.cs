/*
 * Stand-in for Xamarin.Components.Ide.Web's RequestHelper, which makes a web request and returns
 * its response. The caller builds the request and adjusts it (method, timeout) before it is sent;
 * a proxy that asks for credentials gets the user's default network credentials, once.
 */
using System;
using System.Net;

namespace Xamarin.Components.Ide.Web
{
	public static class RequestHelper
	{
		/// <summary>
		/// Failures of the request itself surface as WebException, as from WebRequest.GetResponse;
		/// an HTTP error status is returned as a response only when the server sent one that the
		/// framework does not treat as an error.
		/// </summary>
		public static WebResponse GetResponse (Func<WebRequest> request, Action<WebRequest> onRequestCreated)
		{
			if (request == null)
				throw new ArgumentNullException (nameof (request));

			WebRequest req = Create (request, onRequestCreated);
			try {
				return req.GetResponse ();
			} catch (WebException ex) when (IsProxyAuthenticationRequired (ex)) {
				ex.Response?.Close ();
				req = Create (request, onRequestCreated);
				if (req.Proxy != null)
					req.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
				return req.GetResponse ();
			}
		}

		static WebRequest Create (Func<WebRequest> request, Action<WebRequest> onRequestCreated)
		{
			WebRequest req = request ();
			if (req == null)
				throw new InvalidOperationException ("The request factory returned no request.");

			onRequestCreated?.Invoke (req);
			return req;
		}

		static bool IsProxyAuthenticationRequired (WebException ex)
		{
			var response = ex.Response as HttpWebResponse;
			return response != null && response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired;
		}
	}
}
