/*
 * Image resources handed around by name: a resource wraps the platform's native image object, a
 * provider loads resources by name, and the typed interface gives the native image with its own
 * type.
 */
namespace Xamarin.Installer.Common
{
	public interface IImageResource
	{
		object ImageObject { get; }
	}

	public interface INativeImageResource<TImage> : IImageResource
	{
		TImage Image { get; }
	}

	public interface IImageResourceProvider
	{
		IImageResource Load (string name);
	}
}
