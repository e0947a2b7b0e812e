/*
 * Parses a "sizes" XML document into overall download, install and disk totals plus an ordered
 * list of regex-to-size entries, and answers per-item size lookups against those entries.
 * FillFromXML has to run first; until it has added an entry, GetSizes returns false with both
 * sizes set to -1. Each url element adds up to two entries, one for its name pattern and one for
 * its address pattern, and both share one size object. A lookup scans the entries in insertion
 * order and takes the first pattern that matches.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Text.RegularExpressions;

using Xamarin.Installer.Common;

namespace Xamarin.Web.Installer {
	public class InstallationSizes
	{
		sealed class ItemSizes
		{
			public long Download;
			public long Install;
		}

		/// <summary>
		/// Stays null until the first usable url element is processed. Order matters because
		/// GetSizes stops at the first matching pattern.
		/// </summary>
		List<Tuple<Regex, ItemSizes>> entries;

		public long FullDownloadSize {
			get;
			private set;
		}

		public long FullInstallSize {
			get;
			private set;
		}

		public long TotalDiskSize {
			get;
			private set;
		}

		public bool HasComponents {
			get { return entries != null && entries.Count > 0; }
		}

		/// <summary>
		/// The name is trimmed before matching. If both "^mono" and "mono.*pkg" were added in that
		/// order, "mono-1.pkg" gets the sizes of "^mono". A failure to match returns false, and any
		/// exception thrown while matching one entry moves on to the next.
		/// </summary>
		public bool GetSizes (string itemName, out long downloadSize, out long installSize)
		{
			downloadSize = -1;
			installSize = -1;

			string name = (itemName ?? String.Empty).Trim ();
			if (!HasComponents || String.IsNullOrEmpty (name))
				return false;

			Regex regex;
			ItemSizes itemSizes;
			foreach (var entry in entries) {
				if (entry == null || ((regex = entry.Item1) == null) || ((itemSizes = entry.Item2) == null))
					continue;

				try {
					if (regex.IsMatch (name)) {
						downloadSize = itemSizes.Download;
						installSize = itemSizes.Install;
						return true;
					}
				} catch {}
			}

			return false;
		}

		internal void FillFromXML (string xml)
		{
			if (String.IsNullOrEmpty (xml))
				return;

			try {
				XmlDocument doc = new XmlDocument ();
				doc.XmlResolver = null;
				doc.LoadXml (xml);

				XmlElement node = doc.DocumentElement;
				// With a differently named root the method returns before touching the totals, so
				// they keep their earlier values, which are 0 on a new instance.
				if (node.Name != "sizes")
					return;

				long value;
				// A total whose attribute GetAttributeValue cannot supply is set to -1, so callers
				// can tell "unknown" apart from a real zero.
				if (node.GetAttributeValue ("fullDownloadSize", out value))
					FullDownloadSize = value;
				else
					FullDownloadSize = -1;

				if (node.GetAttributeValue ("fullInstallSize", out value))
					FullInstallSize = value;
				else
					FullInstallSize = -1;

				if (node.GetAttributeValue ("totalDiskSize", out value))
					TotalDiskSize = value;
				else
					TotalDiskSize = -1;

				XmlNodeList urlElements = node.SelectNodes ("url");
				if (urlElements == null || urlElements.Count == 0)
					return;

				foreach (XmlNode n in urlElements) {
					node = n as XmlElement;
					if (node == null)
						continue;

					ProcessUrl (node);
				}
			} catch (Exception ex) {
				// Any exception, such as malformed XML, ends the import here. Entries already
				// added from earlier url elements are kept.
				Log.Warning ("Failed to import payload sizes. Size calculations will not be performed.");
				Log.Info ("Exception was: {0} ({1})", ex.GetType (), ex.Message);
				return;
			}
		}

		/// <summary>
		/// Returns null for a blank pattern, and also for one that fails to compile, which is
		/// logged, so one bad pattern only drops that entry.
		/// </summary>
		Regex GetRegex (string expression)
		{
			string regex = (expression ?? String.Empty).Trim ();
			if (String.IsNullOrEmpty (regex))
				return null;

			try {
				return new Regex (regex, RegexOptions.Compiled);
			} catch (Exception) {
				Log.Info ("Failed to compile regex '{0}' for size matching", expression);
				return null;
			}
		}

		void ProcessUrl (XmlElement url)
		{
			string name;
			if (!url.GetAttributeValue ("name", out name))
				name = null;

			string address;
			if (!url.GetAttributeValue ("address", out address))
				address = null;
			if (String.IsNullOrEmpty (name) && String.IsNullOrEmpty (address))
				return;

			long download, install;
			Regex nameRegex = GetRegex (name);
			Regex addressRegex = GetRegex (address);
			// An element that yields no usable pattern is skipped without reading its sizes.
			if (nameRegex == null && addressRegex == null)
				return;

			if (!url.GetAttributeValue ("downloadSize", out download))
				download = -1;

			if (!url.GetAttributeValue ("installSize", out install))
				install = -1;

			// A missing size attribute becomes -1 in this object, which the name and address
			// entries share.
			var itemSizes = new ItemSizes {
				Download = download,
				Install = install
			};
			if (entries == null)
				entries = new List<Tuple<Regex, ItemSizes>> ();
			if (nameRegex != null)
				entries.Add (new Tuple<Regex, ItemSizes> (nameRegex, itemSizes));
			if (addressRegex != null)
				entries.Add (new Tuple<Regex, ItemSizes> (addressRegex, itemSizes));
		}
	}
}
