/*
 * Describes one download: source URL, destination drive and file name, and request headers and
 * cookies. Each string setter trims its input and turns a blank value into a default.
 */
using System;
using System.Collections.Generic;

namespace Xamarin.Web.Installer
{
	public class DownloadItemUrl
	{
		string url;
		string drive;
		string destinationFile;

		public string Url {
			get {
				return url;
			}
			set {
				url         = TrimWithDefault (value, null);
			}
		}

		public string DestinationDrive {
			get {
				return drive;
			}
			set {
				// Blank or whitespace input becomes "C:". That default applies only through the
				// setter, so a drive that is never set reads null.
				drive       = TrimWithDefault (value, "C:");
			}
		}

		public string DestinationFileName {
			get {
				return destinationFile;
			}
			set {
				destinationFile = TrimWithDefault (value, null);
			}
		}

		public List<WebNameValueItem> Headers { get; set;}

		public List<WebNameValueItem> Cookies { get; set;}

		string TrimWithDefault (string s, string defval)
		{
			string t = (s ?? String.Empty).Trim ();
			if (String.IsNullOrEmpty (t))
				return defval;
			return t;
		}
	}
}
