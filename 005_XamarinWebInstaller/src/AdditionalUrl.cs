/*
 * Plain data holder for an extra URL entry: an identifier, a description, a quiet flag and
 * free-form string key/value data, with no behaviour of its own.
 */
namespace Xamarin.Web.Installer {
	using System.Collections.Generic;

	public class AdditionalUrl {
		public AdditionalUrl ()
		{
		}

		public string Id { get; set; }
		public string Description { get; set; }
		public string Url { get; set; }
		public bool Quiet { get; set; }
		public Dictionary<string, string> Data { get; set; }
	}
}
