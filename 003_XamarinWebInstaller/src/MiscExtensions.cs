/*
 * Collects extension methods used across the installer. They cover null-tolerant web encoding,
 * native image lookup with an optional fallback resource, guarded CountdownEvent counting, and
 * string-to-Version and enum conversions. They also include file-type tests on Mono.Posix Stat
 * records and AppKit helpers for fonts, text measuring and hyperlink formatting. Many return their
 * input or a neutral value on null or empty input instead of throwing.
 * (Only the plain-text hyperlink formatting is built from this file; the members it shares with
 * 005_XamarinWebInstaller/src/MiscExtensions.cs, the other part of the class, are built from there.)
 */
using System;
using System.Threading;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using CoreGraphics;
using AppKit;
using Foundation;
using System.Text.RegularExpressions;
using System.Net;

using Mono.Unix.Native;

using Xamarin.Web.Installer.Reporting;
 
namespace Xamarin.Web.Installer
{
	public static partial class MiscExtensions
	{
		/// <summary>
		/// The blue foreground is applied to every link span, whether or not that span carries a
		/// URL.
		/// </summary>
		static readonly NSDictionary linkAttributes = new NSDictionary (NSStringAttributeKey.ForegroundColor, NSColor.Blue);

		public static NSMutableAttributedString GetAttributedStringWithHyperlinks (this string message, NSFont font = null)
		{
			var links = new List <MacLinkString> ();
			string displayMessage = message;
			// Every <...> token is collected before anything is replaced; each one supplies
			// Original, Display and an optional Link.
			for (Match match = Regex.Match (message, linkMessageFormat); match.Success; match = match.NextMatch ()) {
				links.Add (new MacLinkString (match.Value));
			}

			foreach (MacLinkString link in links) {
				displayMessage = displayMessage.Replace (link.Original, link.Display);
			}
			
			var ret = new NSMutableAttributedString (displayMessage);
			// The font is set over the whole text first, so the link attributes added later sit on
			// top of it.
			if (font != null)
				ret.AddAttribute (NSStringAttributeKey.Font, font, new NSRange (0, displayMessage.Length));

			foreach (MacLinkString link in links) {
				// Ranges are found in the final text after all replacements, using the first
				// occurrence of each display text.
				NSRange range = new NSRange (displayMessage.IndexOf (link.Display, StringComparison.Ordinal), link.Display.Length);
				if (link.Link != null)
					ret.AddAttribute (linkAttributeKey, link.Link, range);
				ret.AddAttributes (linkAttributes, range);
			}

			return ret;
		}
	}
}
