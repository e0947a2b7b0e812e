/*
 * Stand-in for MonoDevelop.Core.Web (the IDE core's web layer, the maker's code): WebService sets
 * up web access for the process, here by handing the system proxy settings to WebRequest.
 */
using System.Net;
using System.Net.Http;

namespace MonoDevelop.Core.Web
{
	public static class WebService
	{
		public static void Initialize ()
		{
			WebRequest.DefaultWebProxy = HttpClient.DefaultProxy;
		}
	}
}
