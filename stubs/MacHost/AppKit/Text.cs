// Stand-in for the macOS host framework (headless, renders nothing).
// Text views and text storage keep plain text; attributes are accepted and dropped. Sizes of
// text are estimates from the font size (no layout engine).
using System;
using CoreGraphics;
using Foundation;

namespace AppKit
{
	public class NSText : NSView
	{
		public NSText () { }
		public NSText (CGRect frameRect) : base (frameRect) { }
		public NSText (IntPtr handle) : base (handle) { }
		public NSText (NSCoder coder) : base (coder) { }

		public virtual string Value { get; set; } = "";
		public bool Editable { get; set; } = true;
		public bool Selectable { get; set; } = true;
		public bool RichText { get; set; } = true;
		public NSFont Font { get; set; }
		public NSColor TextColor { get; set; }
		public NSColor BackgroundColor { get; set; }
		public NSTextAlignment Alignment { get; set; }

		/// <summary>Reads the text of an RTF(D) file; the markup is kept as it is.</summary>
		public bool FromRtfdFile (string path)
		{
			// A missing or unreadable file throws here, unlike AppKit, which returns false.
			Value = System.IO.File.ReadAllText (path);
			return true;
		}
	}

	public class NSTextView : NSText
	{
		NSTextStorage storage;

		public NSTextView () { }
		public NSTextView (CGRect frameRect) : base (frameRect) { }
		public NSTextView (IntPtr handle) : base (handle) { }
		public NSTextView (NSCoder coder) : base (coder) { }

		/// <summary>The text view's text; Value reads and writes the same storage.</summary>
		public NSTextStorage TextStorage => storage ?? (storage = new NSTextStorage ());

		public override string Value {
			get { return TextStorage.Value; }
			set { TextStorage.MutableString.SetString (new NSString (value ?? "")); }
		}

		public NSAttributedString AttributedString => TextStorage;

		public NSParagraphStyle DefaultParagraphStyle { get; set; }

		public NSDictionary LinkTextAttributes { get; set; } = new NSDictionary ();

		public bool AutomaticLinkDetectionEnabled { get; set; }
		public bool AutomaticSpellingCorrectionEnabled { get; set; }
		public bool AutomaticTextReplacementEnabled { get; set; }
	}

	public class NSTextStorage : NSMutableAttributedString
	{
		public NSTextStorage () { }
		public NSTextStorage (NSAttributedString attributedString) : base (attributedString) { }

		public void AddLayoutManager (NSLayoutManager manager)
		{
			if (manager != null)
				manager.Storage = this;
		}
	}

	public class NSTextContainer : NSObject
	{
		public NSTextContainer (CGSize size) { Size = size; }

		public CGSize Size { get; set; }
	}

	public enum NSTypesetterBehavior : long
	{
		Latest = -1,
		Original = 0,
	}

	public class NSTypesetter : NSObject
	{
		public static NSTypesetterBehavior DefaultTypesetterBehavior => NSTypesetterBehavior.Latest;
	}

	/// <summary>Estimates the space text needs: a fixed character width and line height per font size.</summary>
	public class NSLayoutManager : NSObject
	{
		NSTextContainer container;

		internal NSTextStorage Storage { get; set; }

		public float HyphenationFactor { get; set; }
		public NSTypesetterBehavior TypesetterBehavior { get; set; }
		public CGRect ExtraLineFragmentRect => CGRect.Empty;

		public void AddTextContainer (NSTextContainer container) => this.container = container;

		public NSRange GlyphRangeForBoundingRect (CGRect bounds, NSTextContainer container)
		{
			// The bounds and container are ignored and the whole text is returned, unlike AppKit,
			// which gives only the glyphs that fall inside the rectangle.
			return new NSRange (0, Storage == null ? 0 : Storage.Length);
		}

		public CGRect GetUsedRectForTextContainer (NSTextContainer container)
		{
			var text = Storage == null ? "" : Storage.Value;
			var width = container == null ? 0 : (double) container.Size.Width;
			// Every text is measured at the 13-point system size whatever its fonts: 6.5 points
			// per character and 15.6 per line, so "abcd" in a 20-point-wide container needs 26
			// points, wraps to 2 rows and gives 20 by 31.2.
			return new CGRect (CGPoint.Empty, TextMetrics.Measure (text, NSFont.SystemFontSize, width));
		}
	}

	static class TextMetrics
	{
		/// <summary>Half the font size per character, 1.2 times the font size per line.</summary>
		public static CGSize Measure (string text, double pointSize, double wrapWidth = 0)
		{
			text = text ?? "";
			double charWidth = pointSize * 0.5;
			double lineHeight = pointSize * 1.2;
			double widest = 0;
			int lines = 0;
			foreach (var line in text.Split ('\n')) {
				double w = line.Length * charWidth;
				int rows = 1;
				if (wrapWidth > 0 && w > wrapWidth) {
					rows = (int) Math.Ceiling (w / wrapWidth);
					w = wrapWidth;
				}
				widest = Math.Max (widest, w);
				lines += rows;
			}
			return new CGSize (widest, lines * lineHeight);
		}
	}

	public class NSParagraphStyle : NSObject
	{
		public nfloat LineHeightMultiple { get; set; }
		public nfloat FirstLineHeadIndent { get; set; }
		public nfloat HeadIndent { get; set; }
		public NSTextAlignment Alignment { get; set; }
	}

	public class NSMutableParagraphStyle : NSParagraphStyle
	{
	}

	/// <summary>Keys of text attributes.</summary>
	public static class NSStringAttributeKey
	{
		public static readonly NSString Font = new NSString ("NSFont");
		public static readonly NSString ForegroundColor = new NSString ("NSColor");
		public static readonly NSString BackgroundColor = new NSString ("NSBackgroundColor");
		public static readonly NSString ParagraphStyle = new NSString ("NSParagraphStyle");
		public static readonly NSString Link = new NSString ("NSLink");
	}

}
