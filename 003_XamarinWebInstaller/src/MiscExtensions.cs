/*
 * Collects extension methods used across the installer. They cover null-tolerant web encoding,
 * native image lookup with an optional fallback resource, guarded CountdownEvent counting, and
 * string-to-Version and enum conversions. They also include file-type tests on Mono.Posix Stat
 * records and AppKit helpers for fonts, text measuring and hyperlink formatting. Many return their
 * input or a neutral value on null or empty input instead of throwing.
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
	public static class MiscExtensions
	{
		/// <summary>
		/// The blue foreground is applied to every link span, whether or not that span carries a
		/// URL.
		/// </summary>
		static readonly NSDictionary linkAttributes = new NSDictionary (NSStringAttributeKey.ForegroundColor, NSColor.Blue);
		static readonly NSString linkAttributeKey = NSStringAttributeKey.Link;
		/// <summary>
		/// The match is non-greedy, so "see &lt;a&gt; or &lt;b&gt;" yields two matches instead of
		/// one spanning both.
		/// </summary>
		const string linkMessageFormat = "<(.*?)>";

		public static string UrlEncode (this string str)
		{
			if (String.IsNullOrEmpty (str))
				return str;

			return WebUtility.UrlEncode (str);
		}

		public static string HtmlEncode (this string str)
		{
			if (String.IsNullOrEmpty (str))
				return str;
			
			return WebUtility.HtmlEncode (str);
		}
		
		public static string UrlDecode (this string str)
		{
			if (String.IsNullOrEmpty (str))
				return str;
			
			return WebUtility.UrlDecode (str);
		}
		
		public static string HtmlDecode (this string str)
		{
			if (String.IsNullOrEmpty (str))
				return str;
			
			return WebUtility.HtmlDecode (str);
		}

		public static TImage GetNativeImage<TImage> (this IImageResource res) where TImage : class
		{
			if (res == null)
				return null;
			
			// A wrapper that implements the typed interface wins. Otherwise the untyped
			// ImageObject must already be a TImage, or the call throws.
			var nativeRes = res as INativeImageResource<TImage>;
			if (nativeRes != null)
				return nativeRes.Image;
			
			var image = res.ImageObject as TImage;
			if (image == null)
				throw new InvalidOperationException (String.Format ("Image resource is not of native type '{0}'", typeof (TImage)));
			
			return image;
		}

		public static TImage GetNativeImage <TImage> (this IImageResource res, string fallbackResourceName) where TImage: class
		{
			// This also works on a null resource: the extension call returns null, and the
			// fallback resource is then loaded.
			return GetFallbackIfNeeded (res.GetNativeImage <TImage> (), fallbackResourceName);
		}
		
		static TImage GetFallbackIfNeeded <TImage> (TImage img, string fallbackResourceName) where TImage: class
		{
			if (img != null || String.IsNullOrEmpty (fallbackResourceName))
				return img;

			return Utilities.ImageResourceProvider.Load (fallbackResourceName).GetNativeImage <TImage> ();
		}

		public static void SafeIncrement (this CountdownEvent cev)
		{
			// AddCount throws once the event is set, so a finished countdown is left alone.
			if (cev == null || cev.IsSet)
				return;

			cev.AddCount (1);
		}
		
		public static void SafeDecrement (this CountdownEvent cev)
		{
			// Signal throws when the count is already zero, which these checks avoid.
			if (cev == null || cev.IsSet || cev.CurrentCount <= 0)
				return;
			
			cev.Signal ();
		}
		
		public static ReadOnlyCollection <T> AsReadOnly <T> (this SynchronizedCollection <T> collection)
		{
			return new ReadOnlyCollection <T> (collection);
		}
		
		public static Version AsVersion (this string v)
		{
			string val = (v ?? String.Empty).Trim ();
			if (String.IsNullOrEmpty (val))
				return new Version (0, 0, 0, 0);

			Version ver;
			if (Version.TryParse (val, out ver))
				return ver;

			int n;
			// Example: "5" fails Version.TryParse, which needs at least two parts, but parses as
			// an integer and becomes 5.0.0. "abc" and blank text give 0.0.0.0.
			if (Int32.TryParse (val, out n) && Version.TryParse (val + ".0.0", out ver))
				return ver;
			
			return new Version (0, 0, 0, 0);
		}
		
		public static string RenderForUser (this Version v)
		{
			if (v == null)
				return "0.0.0";
			
			// Unset Version parts are -1, so a two-part 2.1 renders as "2.1.0". The Revision part
			// is never shown.
			return String.Format ("{0}.{1}.{2}", v.Major == -1 ? 0 : v.Major, v.Minor == -1 ? 0 : v.Minor, v.Build == -1 ? 0 : v.Build);
		}
		
		public static string AsString <T> (this T enumValue) where T: struct
		{
			if (!typeof (T).IsEnum)
				throw new InvalidCastException ("An enum is required here.");

			// The value is converted to short before its number is printed, so an enum value
			// outside the short range makes Convert.ChangeType throw.
			return ((short)Convert.ChangeType (enumValue, typeof (short))).ToString ();
		}

		public static T AsEnumValue <T> (this string status, T defaultValue) where T: struct
		{
			if (!typeof (T).IsEnum)
				throw new InvalidCastException ("An enum is required here.");

			long val;
			// Example: "2" returns the member defined as 2, while "7" with no such member, or
			// non-numeric text, returns defaultValue.
			if (!Int64.TryParse (status, out val))
				return defaultValue;

			Type underlyingType = Enum.GetUnderlyingType (typeof (T));
			// Enum.IsDefined needs a value of the enum's underlying type, hence the conversion
			// from long first.
			object enumVal = Convert.ChangeType (val, underlyingType);
			if (!Enum.IsDefined (typeof (T), enumVal))
				return defaultValue;

			return (T)Enum.ToObject (typeof (T), enumVal);
		}
		
		public static InstallationStatus AsInstallationStatus (this short status)
		{
			// Unknown codes map to InvalidStatus instead of producing an unnamed enum value.
			if (!Enum.IsDefined (typeof (InstallationStatus), status))
				return InstallationStatus.InvalidStatus;
			
			return (InstallationStatus)status;
		}

		public static LogErrorLevel AsLogErrorLevel (this short level)
		{
			if (!Enum.IsDefined (typeof (LogErrorLevel), level))
				return LogErrorLevel.Info;

			return (LogErrorLevel)level;
		}
		
		static bool FileModeSet (Stat sbuf, FilePermissions mode)
		{
			// The file type is a multi-bit field, so it is masked and compared whole. A link's
			// type 0120000 shares a bit with a regular file's 0100000, so a bit test alone would
			// misclassify it.
			return (sbuf.st_mode & FilePermissions.S_IFMT) == mode;
		}
		
		public static bool IsSymlink (this Stat sbuf)
		{
			return FileModeSet (sbuf, FilePermissions.S_IFLNK);
		}
		
		public static bool IsDirectory (this Stat sbuf)
		{
			return FileModeSet (sbuf, FilePermissions.S_IFDIR);
		}
		
		public static bool IsCharacterDevice (this Stat sbuf)
		{
			return FileModeSet (sbuf, FilePermissions.S_IFCHR);
		}
		
		public static bool IsBlockDevice (this Stat sbuf)
		{
			return FileModeSet (sbuf, FilePermissions.S_IFBLK);
		}
		
		public static bool IsRegularFile (this Stat sbuf)
		{
			return FileModeSet (sbuf, FilePermissions.S_IFREG);
		}
		
		public static bool IsFIFO (this Stat sbuf)
		{
			return FileModeSet (sbuf, FilePermissions.S_IFIFO);
		}
		
		public static bool IsSocket (this Stat sbuf)
		{
			return FileModeSet (sbuf, FilePermissions.S_IFSOCK);
		}

		public static NSFont SetBold (this NSFont font, bool bold = true)
		{
			if (font == null)
				return null;
			
			if (bold)
				return NSFontManager.SharedFontManager.ConvertFont (font, NSFontTraitMask.Bold);
			return NSFontManager.SharedFontManager.ConvertFontToNotHaveTrait (font, NSFontTraitMask.Bold);
		}

		public static void SetBold (this NSControl control, bool bold = true)
		{
			if (control == null)
				return;
			
			// A control with no font passes null here, and only the error is logged.
			NSFont font = control.Font.SetBold (bold);
			if (font == null) {
				Log.Error ("Could not make control font bold.");
				return;
			}
			
			control.Font = font;
		}

		public static CGSize GetRenderSize (this NSTextField label)
		{
			if (label == null)
				return new CGSize (0, 0);
			
			return label.StringValue.GetRenderSize (label.Font);
		}

		public static CGSize GetRenderSize (this string text, NSFont font)
		{
			if (String.IsNullOrEmpty (text))
				return new CGSize (0, 0);
			
			var ns = new NSString (text);
			NSDictionary attrs = NSDictionary.FromObjectAndKey (font, NSStringAttributeKey.Font);
			return ns.StringSize (attrs);
		}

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
