/*
 * One hyperlink marker found in a message, written as <target|text> or as <target>: the marker as
 * it stands in the message, the text to show in its place, and the link target to attach to that
 * text. A target that reads as an absolute URL becomes an NSUrl, any other target stays a string,
 * so every marker yields a link.
 */
using System;

using Foundation;

namespace Xamarin.Web.Installer
{
	public class MacLinkString
	{
		public MacLinkString (string original)
		{
			if (original == null)
				throw new ArgumentNullException (nameof (original));

			Original = original;

			string inner = original;
			if (inner.StartsWith ("<", StringComparison.Ordinal) && inner.EndsWith (">", StringComparison.Ordinal) && inner.Length >= 2)
				inner = inner.Substring (1, inner.Length - 2);

			string target;
			int bar = inner.IndexOf ('|');
			if (bar >= 0) {
				target = inner.Substring (0, bar).Trim ();
				Display = inner.Substring (bar + 1);
			} else {
				target = inner.Trim ();
				Display = inner;
			}

			if (Uri.TryCreate (target, UriKind.Absolute, out Uri uri))
				Link = new NSUrl (uri.AbsoluteUri);
			else
				Link = new NSString (target);
		}

		public string Original { get; private set; }
		public string Display { get; private set; }
		public NSObject Link { get; private set; }
	}
}
