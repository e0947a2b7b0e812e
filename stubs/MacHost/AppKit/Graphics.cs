// Stand-in for the macOS host framework (headless, renders nothing).
// Fonts, colours and images as plain values.
using System;
using CoreGraphics;
using Foundation;

namespace AppKit
{
	[Flags]
	public enum NSFontTraitMask : ulong
	{
		Italic = 1,
		Bold = 2,
		Unbold = 4,
		NonStandardCharacterSet = 8,
		Narrow = 16,
		Expanded = 32,
		Condensed = 64,
		SmallCaps = 128,
		Poster = 256,
		Compressed = 512,
		FixedPitch = 1024,
		Unitalic = 1 << 24,
	}

	public static class NSFontWeight
	{
		public static readonly nfloat Regular = 0.0;
		public static readonly nfloat Medium = 0.23;
		public static readonly nfloat Bold = 0.4;
	}

	public class NSFontDescriptor : NSObject
	{
	}

	public class NSFont : NSObject
	{
		NSFont (string name, nfloat size, NSFontTraitMask traits)
		{
			FontName = name;
			PointSize = size;
			Traits = traits;
		}

		internal string FontName { get; }
		public nfloat PointSize { get; }
		internal NSFontTraitMask Traits { get; }
		public NSFontDescriptor FontDescriptor { get; } = new NSFontDescriptor ();

		public static nfloat SystemFontSize => 13;
		public static nfloat SmallSystemFontSize => 11;

		public static NSFont SystemFontOfSize (nfloat fontSize) => new NSFont (".AppleSystemUIFont", fontSize, 0);

		/// <summary>
		/// Any weight below NSFontWeight.Bold gives a plain font here, so Medium looks the same as
		/// Regular, unlike AppKit, which returns a font of the weight asked for.
		/// </summary>
		public static NSFont SystemFontOfSize (nfloat fontSize, nfloat weight)
			=> new NSFont (".AppleSystemUIFont", fontSize, weight >= NSFontWeight.Bold ? NSFontTraitMask.Bold : 0);

		/// <summary>
		/// The descriptor is ignored and the system font of that size comes back, unlike AppKit,
		/// which builds the font the descriptor describes.
		/// </summary>
		public static NSFont FromDescription (NSFontDescriptor fontDescriptor, nfloat fontSize) => SystemFontOfSize (fontSize);

		internal NSFont With (NSFontTraitMask traits) => new NSFont (FontName, PointSize, traits);

		public override string Description => FontName + " " + PointSize + (Traits != 0 ? " " + Traits : "");
	}

	public class NSFontManager : NSObject
	{
		public static NSFontManager SharedFontManager { get; } = new NSFontManager ();

		public NSFont ConvertFont (NSFont fontObj, NSFontTraitMask trait)
		{
			if (fontObj == null)
				return null;
			if ((trait & NSFontTraitMask.Unbold) != 0)
				return fontObj.With (fontObj.Traits & ~NSFontTraitMask.Bold);
			// Unitalic is added as a trait bit here rather than clearing Italic, unlike AppKit's
			// font manager, which removes italic for it.
			return fontObj.With (fontObj.Traits | trait);
		}

		public NSFont ConvertFontToNotHaveTrait (NSFont fontObj, NSFontTraitMask trait)
		{
			return fontObj == null ? null : fontObj.With (fontObj.Traits & ~trait);
		}
	}

	public class NSColor : NSObject
	{
		NSColor (string name, nfloat r, nfloat g, nfloat b, nfloat a)
		{
			Name = name;
			RedComponent = r;
			GreenComponent = g;
			BlueComponent = b;
			AlphaComponent = a;
		}

		internal string Name { get; }
		internal nfloat RedComponent { get; }
		internal nfloat GreenComponent { get; }
		internal nfloat BlueComponent { get; }
		internal nfloat AlphaComponent { get; }

		public static NSColor Black { get; } = new NSColor ("black", 0, 0, 0, 1);
		public static NSColor White { get; } = new NSColor ("white", 1, 1, 1, 1);
		public static NSColor Red { get; } = new NSColor ("red", 1, 0, 0, 1);
		public static NSColor Blue { get; } = new NSColor ("blue", 0, 0, 1, 1);
		public static NSColor LightGray { get; } = new NSColor ("lightGray", 2 / 3.0, 2 / 3.0, 2 / 3.0, 1);
		public static NSColor ControlBackground { get; } = new NSColor ("controlBackground", 1, 1, 1, 1);
		public static NSColor Clear { get; } = new NSColor ("clear", 0, 0, 0, 0);
		public static NSColor SecondaryLabelColor { get; } = new NSColor ("secondaryLabelColor", 0, 0, 0, 0.5);

		public static NSColor FromRgb (nfloat red, nfloat green, nfloat blue) => FromRgba (red, green, blue, 1);

		public static NSColor FromRgb (int red, int green, int blue) => FromRgba (red / 255.0, green / 255.0, blue / 255.0, 1);

		static NSColor FromRgba (nfloat red, nfloat green, nfloat blue, nfloat alpha) => new NSColor (null, red, green, blue, alpha);

		public static NSColor FromDeviceRgba (nfloat red, nfloat green, nfloat blue, nfloat alpha) => FromRgba (red, green, blue, alpha);

		/// <summary>Makes this the drawing colour; nothing is drawn here.</summary>
		public void Set () { }

		/// <summary>
		/// No fill colour is set in this stub, unlike AppKit, where later fills use this colour.
		/// </summary>
		public void SetFill () { }

		public override string Description => Name ?? string.Format ("rgba({0:0.##}, {1:0.##}, {2:0.##}, {3:0.##})", (double) RedComponent, (double) GreenComponent, (double) BlueComponent, (double) AlphaComponent);
	}

	/// <summary>An image: only its name or file and its size are kept.</summary>
	public class NSImage : NSObject
	{
		public NSImage () { }

		public NSImage (CGSize aSize) { Size = aSize; }

		/// <summary>An image from a file (the file is not read).</summary>
		public NSImage (string fileName)
		{
			Name = fileName;
		}

		/// <summary>
		/// The data is not decoded, so Name stays null and Size empty, unlike AppKit, which reads
		/// the image and its size from the data.
		/// </summary>
		public NSImage (NSData data) { }

		public string Name { get; set; }

		public CGSize Size { get; set; }

		/// <summary>Finds an image by name in the main bundle's resources (png, tiff, jpg, icns); null if none.</summary>
		public static NSImage ImageNamed (string name)
		{
			if (string.IsNullOrEmpty (name))
				return null;
			var path = NSBundle.MainBundle.PathForImageResource (name);
			return path == null ? null : new NSImage (path) { Name = name };
		}

		public override string Description => "image " + (Name ?? "(unnamed)");
	}
}
