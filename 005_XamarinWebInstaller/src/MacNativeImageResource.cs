/*
 * Wraps one native NSImage so it can be passed around both as a generic image resource and as a
 * typed native image.
 */
using AppKit;

using Xamarin.Web.Installer;

namespace Xamarin.Web.Installer
{
	public class MacNativeImageResource : INativeImageResource<NSImage>, IImageResource
	{
		NSImage image;

		public MacNativeImageResource (NSImage image)
		{
			this.image = image;
		}

		public object ImageObject { get { return image; } }
		public NSImage Image { get { return image; } }
	}
}
