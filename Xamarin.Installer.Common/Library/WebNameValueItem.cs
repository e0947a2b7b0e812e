/*
 * One name/value pair sent with a web request, as a header or as a cookie.
 */
namespace Xamarin.Installer.Common
{
	public class WebNameValueItem
	{
		public string Name { get; set; }
		public string Value { get; set; }
	}
}
