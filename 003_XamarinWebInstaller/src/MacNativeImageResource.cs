/*
 * Wraps an NSImage so that the untyped ImageObject and the typed Image property both return the
 * same instance.
 */
using AppKit;

namespace Xamarin.Web.Installer
{
	public class MacNativeImageResource : INativeImageResource<NSImage>
	{
		NSImage image;
		
		
		public MacNativeImageResource (NSImage image)
		{
			this.image = image;
		}
		
		public object ImageObject {
			get {
				return image;
			}
		}
		
		public NSImage Image {
			get {
				return image;
			}
		}
	}
}
