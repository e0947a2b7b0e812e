/*
 * Lets the host program supply its own platform configuration; Utilities.Init calls Create once
 * instead of building the default one.
 */
namespace Xamarin.Web.Installer
{
	public interface IUtilitiesConfigurationProvider
	{
		UtilitiesConfiguration Create ();
	}
}
