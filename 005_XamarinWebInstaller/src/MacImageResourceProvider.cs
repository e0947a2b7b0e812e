/*
 * Resolves an image by name and always returns a MacNativeImageResource, which wraps null when
 * nothing is found. It first tries NSImage.ImageNamed and ignores any exception. If that finds
 * nothing, it searches the main bundle's image resources. A name that has an extension is used as
 * given; a name without one is tried with ".png" and then ".jpg", stopping at the first match.
 */
using System;
using System.IO;
using AppKit;
using Foundation;

namespace Xamarin.Web.Installer {
	public class MacImageResourceProvider : IImageResourceProvider
	{
		static readonly string[] extensionsToTry = {
			".png",
			".jpg"
		};

		public IImageResource Load (string name)
		{
			if (String.IsNullOrEmpty (name))
				return new MacNativeImageResource (null);

			NSImage nativeImage = null;
			try {
				nativeImage = NSImage.ImageNamed (name);
			} catch {
			}

			if (nativeImage == null) {
				string extension = Path.GetExtension (name);
				NSBundle bundle = NSBundle.MainBundle;
				if (bundle == null)
					return new MacNativeImageResource (null);

				if (!String.IsNullOrEmpty (extension)) {
					nativeImage = TryLoadImageFromBundle (bundle, name, null);
				} else {
					foreach (string ext in extensionsToTry) {
						nativeImage = TryLoadImageFromBundle (bundle, name, ext);
						if (nativeImage != null)
							break;
					}
				}
			}
			
			return new MacNativeImageResource (nativeImage);
		}

		NSImage TryLoadImageFromBundle (NSBundle bundle, string name, string extension)
		{
			if (!bundle.IsLoaded)
				bundle.Load ();
			
			string resourceName;
			if (!String.IsNullOrEmpty (extension))
				resourceName = name + extension;
			else
				resourceName = name;

			string path = bundle.PathForImageResource (resourceName);
			// PathForImageResource may return null for a missing resource, and File.Exists returns
			// false for null, so that case also returns null.
			if (!File.Exists (path))
				return null;

			return new NSImage (path);
		}
	}
}
