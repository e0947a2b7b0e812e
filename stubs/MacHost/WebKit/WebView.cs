// Stand-in for the macOS host framework (headless, renders nothing).
// A web view that keeps the HTML it was given and its links. Following a link (the console's
// 'choose VIEW LINK') asks the policy delegate, as a click would.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using AppKit;
using CoreGraphics;
using Foundation;

namespace WebKit
{
	public class WebFrame : NSObject
	{
		internal WebFrame (WebView view) { WebView = view; }

		public WebView WebView { get; }

		public void LoadHtmlString (string htmlString, NSUrl baseUrl)
		{
			WebView.Html = htmlString ?? "";
			WebView.MainFrameUrl = baseUrl?.ToString () ?? "about:blank";
		}

		/// <summary>
		/// Loads nothing: the HTML is cleared and the URL only recorded and printed, unlike WebKit,
		/// whose frame fetches and renders the requested page.
		/// </summary>
		internal void LoadRequest (NSUrlRequest request)
		{
			WebView.Html = "";
			WebView.MainFrameUrl = request?.Url?.ToString ();
			Console.WriteLine ("[host] web view would load: {0}", WebView.MainFrameUrl);
		}
	}

	/// <summary>The token a policy delegate answers with DecideUse or DecideIgnore.</summary>
	sealed class PolicyDecision : NSObject
	{
		public bool? Use;
	}

	public class WebPolicyDelegate : NSObject
	{
		public virtual void DecidePolicyForNavigation (WebView webView, NSDictionary actionInformation, NSUrlRequest request, WebFrame frame, NSObject decisionToken)
		{
			WebView.DecideUse (decisionToken);
		}

		public virtual void DecidePolicyForNewWindow (WebView webView, NSDictionary actionInformation, NSUrlRequest request, string newFrameName, NSObject decisionToken)
		{
			WebView.DecideUse (decisionToken);
		}
	}

	public class WebNavigationPolicyEventArgs : EventArgs { }
	public class WebNewWindowPolicyEventArgs : EventArgs { }
	public class WebMimeTypePolicyEventArgs : EventArgs { }

	public class WebView : NSView
	{
		public WebView () { MainFrame = new WebFrame (this); }
		public WebView (CGRect frameRect) : base (frameRect) { MainFrame = new WebFrame (this); }
		public WebView (IntPtr handle) : base (handle) { MainFrame = new WebFrame (this); }
		public WebView (NSCoder coder) : base (coder) { MainFrame = new WebFrame (this); }

		public WebFrame MainFrame { get; }
		internal string MainFrameUrl { get; set; }
		public string ApplicationNameForUserAgent { get; set; }
		public bool ContinuousSpellCheckingEnabled { get; set; }
		public bool ShouldCloseWithWindow { get; set; }
		public WebPolicyDelegate PolicyDelegate { get; set; }

		internal string Html { get; set; } = "";

		public static void DecideUse (NSObject decisionToken)
		{
			if (decisionToken is PolicyDecision d)
				d.Use = true;
		}

		public static void DecideIgnore (NSObject decisionToken)
		{
			if (decisionToken is PolicyDecision d)
				d.Use = false;
		}

		/// <summary>The page's text without markup.</summary>
		internal string Text {
			get {
				var text = Regex.Replace (Html, @"<(script|style|head)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
				text = Regex.Replace (text, @"<(br|p|li|h\d|tr|div)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
				text = Regex.Replace (text, @"<[^>]+>", "");
				text = WebUtility.HtmlDecode (text);
				text = Regex.Replace (text, @"[ \t]+", " ");
				return Regex.Replace (text, @"\s*\n\s*", "\n").Trim ();
			}
		}

		/// <summary>The page's links: (text, href).</summary>
		internal List<KeyValuePair<string, string>> Links {
			get {
				var links = new List<KeyValuePair<string, string>> ();
				foreach (Match m in Regex.Matches (Html, @"<a\b[^>]*\bhref\s*=\s*[""']([^""']*)[""'][^>]*>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase)) {
					var label = WebUtility.HtmlDecode (Regex.Replace (m.Groups [2].Value, "<[^>]+>", "")).Trim ();
					links.Add (new KeyValuePair<string, string> (label, WebUtility.HtmlDecode (m.Groups [1].Value)));
				}
				return links;
			}
		}

		/// <summary>A click on a link: the policy delegate decides; a page it lets through is "loaded".</summary>
		internal void FollowLink (string href)
		{
			var request = new NSUrlRequest (new NSUrl (href));
			var decision = new PolicyDecision ();
			if (PolicyDelegate != null)
				PolicyDelegate.DecidePolicyForNavigation (this, new NSDictionary (), request, MainFrame, decision);
			else
				decision.Use = true;
			if (decision.Use == true)
				MainFrame.LoadRequest (request);
			else
				Console.WriteLine ("[host] web view did not navigate to {0}", href);
		}
	}
}
