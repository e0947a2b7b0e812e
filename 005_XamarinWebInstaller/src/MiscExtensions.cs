/*
 * Collects extension helpers used by the installer's screens and setup logic. The string encoders
 * pass null and empty input through unchanged. Image helpers unwrap resources to a native type and
 * fall back to a named resource. Version and enum helpers turn loose strings into typed values,
 * returning defaults where parsing fails. The stat helpers classify file types for file
 * operations, and the font, layout and hyperlink helpers size text and turn angle-bracket markup
 * into linked attributed text.
 */
using System;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Threading;

using AppKit;
using CoreGraphics;
using Foundation;
using Mono.Unix.Native;

using Xamarin.Web.Installer.Reporting;

namespace Xamarin.Web.Installer
{
	public static partial class MiscExtensions
	{
		#region String
		
		/// <summary>
		/// null and "" are returned unchanged, so callers need not guard before encoding or
		/// decoding.
		/// </summary>
		public static string UrlEncode (this string str)
		{
			if (String.IsNullOrEmpty (str))
				return str;
			return System.Net.WebUtility.UrlEncode (str);
		}
		
		public static string HtmlEncode (this string str)
		{
			if (String.IsNullOrEmpty (str))
				return str;
			return System.Net.WebUtility.HtmlEncode (str);
		}

		public static string UrlDecode (this string str)
		{
			if (String.IsNullOrEmpty (str))
				return str;
			return System.Net.WebUtility.UrlDecode (str);
		}

		public static string HtmlDecode (this string str)
		{
			if (String.IsNullOrEmpty (str))
				return str;
			return System.Net.WebUtility.HtmlDecode (str);
		}

		#endregion

		#region ImageResource

		public static TImage GetNativeImage<TImage> (this IImageResource res) where TImage : class
		{
			if (res == null)
				return null;

			// A typed native wrapper is preferred. Otherwise the untyped ImageObject is cast, and
			// a null or wrongly typed image object throws instead of returning null.
			var nativeRes = res as INativeImageResource<TImage>;
			if (nativeRes != null)
				return nativeRes.Image;

			var ret =  res.ImageObject as TImage;
			if (ret == null)
				throw new InvalidOperationException (String.Format ("Image resource is not of native type '{0}'", typeof (TImage)));

			return ret;
		}

		public static TImage GetNativeImage<TImage> (this IImageResource res, string fallbackResourceName) where TImage : class
		{
			return GetFallbackIfNeeded (GetNativeImage<TImage> (res), fallbackResourceName);
		}

		static TImage GetFallbackIfNeeded<TImage> (TImage img, string fallbackResourceName) where TImage : class
		{
			// The fallback is loaded only when the image is null, which happens for a null
			// resource or a wrapper holding no image. A wrong image type has already thrown before
			// this point.
			if (img != null || String.IsNullOrEmpty (fallbackResourceName))
				return img;

			return GetNativeImage<TImage> (Utilities.ImageResourceProvider.Load (fallbackResourceName));
		}

		#endregion
		
		#region CountdownEvent
		
		public static void SafeIncrement (this CountdownEvent cev)
		{
			// AddCount throws once the event is set, so increments after completion are dropped.
			if (cev == null || cev.IsSet)
				return;
			
			cev.AddCount (1);
		}
		
		public static void SafeDecrement (this CountdownEvent cev)
		{
			// Signal throws when the count is already zero, so extra or late decrements are
			// ignored instead of failing.
			if (cev == null || cev.IsSet || cev.CurrentCount <= 0)
				return;
			
			cev.Signal ();
		}
		
		#endregion

		#region SynchronizedCollection
				
		public static ReadOnlyCollection<T> AsReadOnly <T>(this SynchronizedCollection<T> collection)
		{
			// The wrapper reads the live collection, so later additions and removals show through
			// it.
			return new ReadOnlyCollection<T> (collection);
		}

		#endregion

		#region Version

		public static Version AsVersion (this string v)
		{
			// null, empty or blank input yields 0.0.0.0.
			string ver = (v ?? String.Empty).Trim ();
			if (!String.IsNullOrEmpty (ver)) {
				Version version;
				if (Version.TryParse (ver, out version))
					return version;

				// Check if Glima/Angler isn't providing a VersionString instead of a
				// Build string.
				int build;
				// Version.TryParse needs at least two components, so a bare number such as "12"
				// fails first and is retried as "12.0.0". Text such as "abc" still yields 0.0.0.0.
				if (Int32.TryParse (ver, out build) && Version.TryParse (ver + ".0.0", out version))
					return version;
			}

			return new Version(0, 0, 0, 0);
		}

		public static string RenderForUser (this Version v)
		{
			if (v == null)
				return "0.0.0";

			// Unset Version components are -1 and print as 0, so new Version(3, 1) renders
			// "3.1.0". The revision is never shown.
			return String.Format ("{0}.{1}.{2}",
				v.Major == -1 ? 0 : v.Major,
				v.Minor == -1 ? 0 : v.Minor,
				v.Build == -1 ? 0 : v.Build);
		}

		#endregion

		#region Enums

		public static string AsString<T> (this T enumValue) where T : struct
		{
			if (!typeof(T).IsEnum)
				throw new InvalidCastException ("An enum is required here.");

			// The enum is converted to Int16 and printed as a number, so a member with value 3
			// gives "3". A value outside the Int16 range makes ChangeType throw OverflowException.
			return Convert.ChangeType (enumValue, typeof (Int16)).ToString ();
		}

		public static T AsEnumValue<T> (this string status, T defaultValue) where T : struct
		{
			if (!typeof(T).IsEnum)
				throw new InvalidCastException ("An enum is required here.");

			long statusRaw;
			if (!Int64.TryParse (status, out statusRaw))
				return defaultValue;

			// We have an 16 bit value, that is OK because all of the enums targeted on
			// these extension methods are backed by 16 bit integer. If in the future we
			// need to support wider values, this will have to be modified.
			var enumType   = Enum.GetUnderlyingType (typeof (T));
			// Parsing to long first accepts any integer text. The value is then narrowed to the
			// underlying type, where an out-of-range number throws, and an undefined value returns
			// the default. For example, "2" gives the member with value 2 if one exists.
			var convValue = Convert.ChangeType (statusRaw, enumType);
			if (!Enum.IsDefined (typeof (T), convValue))
				return defaultValue;

			return (T)Enum.ToObject (typeof (T), convValue);
		}

		public static InstallationStatus AsInstallationStatus (this Int16 status)
		{
			// Undefined numbers map to InvalidStatus instead of producing an unnamed enum value.
			if (!Enum.IsDefined (typeof (InstallationStatus), status))
				return InstallationStatus.InvalidStatus;

			return (InstallationStatus)status;
		}

		public static LogErrorLevel AsLogErrorLevel (this Int16 level)
		{
			// Unknown levels are treated as Info.
			if (!Enum.IsDefined (typeof (LogErrorLevel), level))
				return LogErrorLevel.Info;

			return (LogErrorLevel)level;
		}

		#endregion Enums

		#region Strings

		public static string RemovePostfix (this string original, string postfix)
		{
			// Cuts at the last occurrence anywhere in the string, not only at the end:
			// "a.tar.gz".RemovePostfix(".tar") gives "a". With no occurrence, the whole string is
			// returned. Neither original nor postfix may be null.
			int idx = original.LastIndexOf (postfix, StringComparison.InvariantCulture);
			return original.Substring (0, idx > -1 ? idx : original.Length);
		}

		#endregion

		#region Stat
		
		static bool FileModeSet (Stat sbuf, FilePermissions mode)
		{
			// The file type is a multi-bit field, not a set of flags, so st_mode is masked with
			// S_IFMT and compared for equality. A plain bit test would mistake a socket for a
			// symlink or a regular file, because their type codes share bits.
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
		
		#endregion

		#region NSFont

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

			// A null control font makes SetBold return null; this is logged and the control is
			// left unchanged.
			var newFont = control.Font.SetBold (bold);
			if (newFont == null) {
				Log.Error ("Could not make control font bold.");
				return;
			}

			control.Font = newFont;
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

			using (var str = new NSString (text))
			using (var attrs = NSDictionary.FromObjectAndKey (font, NSStringAttributeKey.Font)) {
				// Measures with the font alone and no width limit, so the size is for unwrapped
				// text.
				return str.StringSize (attrs);
			}
		}

		#endregion

		#region HyperLink

		static readonly NSString linkAttributeKey = NSStringAttributeKey.Link;
		/// <summary>
		/// The pattern is non-greedy, so in "&lt;a&gt; and &lt;b&gt;" it matches "&lt;a&gt;" first
		/// rather than the whole span.
		/// </summary>
		const string linkMessageFormat = "<(.*?)>";

		public static NSMutableAttributedString GetAttributedStringWithHyperlinks(this NSAttributedString message)
		{
			var ret = new NSMutableAttributedString(message);
			var linkRegex = new Regex(linkMessageFormat);
			Match m;
			int start = 0;

			// Each pass re-runs the match on the already modified text, from its start or past the
			// last span that is no link, so ranges from earlier replacements need no offset
			// adjustment.
			while ((m = linkRegex.Match(ret.Value, start)).Success) {
				// replace all <link> constructs with their values at this point
				var msgLink = new MacLinkString(m.Value);
				if (msgLink.Link == null) {
					start = m.Index + m.Length;
					continue;
				}

				// The matched text is replaced by the display text, and only that new range gets
				// the link attribute. m.Index and NSRange both count UTF-16 units, so the
				// positions line up.
				var replacedRange = new NSRange(m.Index, msgLink.Original.Length);
				ret.Replace(replacedRange, msgLink.Display);
				var attribRange = new NSRange(replacedRange.Location, msgLink.Display.Length);
				ret.AddAttribute (linkAttributeKey, msgLink.Link, attribRange);
			}

			return ret;
		}
		#endregion

		#region AttributedString

		public static NSAttributedString GetStyledString (string str, NSColor color, NSFont font, int indent)
		{
			var dict = new NSMutableDictionary ();
			dict.Add (NSStringAttributeKey.Font, font);
			dict.Add (NSStringAttributeKey.ForegroundColor, color);

			if (indent > 0) {
				// Each indent level is 8 points, applied to the first line and the lines after it,
				// so indent 2 gives a 16-point margin. Zero or a negative value adds no paragraph
				// style.
				var margin = indent * 8;
				var paragraphStyle = new NSMutableParagraphStyle ();
				paragraphStyle.FirstLineHeadIndent = margin;
				paragraphStyle.HeadIndent = margin;
				dict.Add (NSStringAttributeKey.ParagraphStyle, paragraphStyle);
			}

			return new NSAttributedString (str, NSDictionary.FromDictionary (dict));
		}

		public static CGSize SizeForWidth (this NSAttributedString attributedString, float width, float height)
		{
			CGSize size = CGSize.Empty;
			var containerSize = new CGSize (width, height);
			var container = new NSTextContainer (containerSize);
			var storage   = new NSTextStorage (attributedString);
			var manager   = new NSLayoutManager ();
			
			manager.AddTextContainer (container);
			storage.AddLayoutManager (manager);
			
			// A hyphenation factor of zero turns hyphenation off, so measured lines break only
			// between words.
			manager.HyphenationFactor = 0;

			var behavior = NSTypesetter.DefaultTypesetterBehavior;
			// The typesetter behavior is set on the manager only when the default differs from
			// Latest.
			if (behavior != NSTypesetterBehavior.Latest)
				manager.TypesetterBehavior = behavior;
			
			// Asking for the glyph range forces layout, so the used rectangle read next reflects
			// the full text.
			manager.GlyphRangeForBoundingRect (new CGRect (0, 0, containerSize.Width, containerSize.Height), container);
			size = manager.GetUsedRectForTextContainer (container).Size;

			var extraSize = manager.ExtraLineFragmentRect.Size;
			// The extra line fragment is the empty line laid out after a trailing newline. Its
			// height is removed so a final newline does not add a blank line to the measured size.
			if (extraSize.Height > 0)
				size.Height -= extraSize.Height;

			return size;
		}
		#endregion

		public static IImageResource GetImageResource(string name)
		{
			var r = Utilities.ImageResourceProvider.Load(name);
			// A missing resource, or one without an image object, is replaced by the
			// "missingimage_step" resource.
			if (r == null || r.ImageObject == null) {
				r = Utilities.ImageResourceProvider.Load("missingimage_step");
			}

			return r;
		}
	}
}
