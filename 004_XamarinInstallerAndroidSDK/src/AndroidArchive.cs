/*
 * One downloadable archive of a catalogue component: its URL (relative to the catalogue's folder
 * or absolute), size, checksum and the host (OS, architecture, bits) it is for. In the Xamarin
 * catalogue it is a urls/url element whose text is the URL and whose attributes give os, arch,
 * bits, size and checksum; in Google's it is an sdk:archive element with child elements.
 */
using System;
using System.Xml;

using Xamarin.Installer.Common;

namespace Xamarin.Installer.AndroidSDK
{
	class AndroidArchive
	{
		public string Url { get; private set; }
		public ulong Size { get; private set; }
		public string Checksum { get; private set; }
		public string OS { get; private set; }
		public string Arch { get; private set; }
		public uint OSBits { get; private set; }

		public AndroidArchive (XmlElement element, XmlNamespaceManager nsmgr, bool xamarinMode)
		{
			if (element == null)
				throw new ArgumentNullException ("element");

			string value;
			uint bits;
			ulong size;
			if (xamarinMode) {
				Url = element.InnerText.SafeTrim ();
				OS = element.GetAttributeValue ("os", out value) ? value : null;
				Arch = element.GetAttributeValue ("arch", out value) ? value : null;
				OSBits = element.GetAttributeValue ("bits", out bits) ? bits : 0;
				Size = element.GetAttributeValue ("size", out size) ? size : 0;
				Checksum = element.GetAttributeValue ("checksum", out value) ? value : null;
				return;
			}

			Url = element.GetChildElement (nsmgr, "sdk:url", true).InnerText.SafeTrim ();
			OS = element.GetChildElement (nsmgr, "sdk:host-os", false)?.InnerText.SafeTrim () ?? element.GetAttribute ("os");
			Arch = element.GetChildElement (nsmgr, "sdk:host-arch", false)?.InnerText.SafeTrim () ?? element.GetAttribute ("arch");
			OSBits = UInt32.TryParse (element.GetChildElement (nsmgr, "sdk:host-bits", false)?.InnerText.SafeTrim (), out bits) ? bits : 0;
			Size = UInt64.TryParse (element.GetChildElement (nsmgr, "sdk:size", false)?.InnerText.SafeTrim (), out size) ? size : 0;
			Checksum = element.GetChildElement (nsmgr, "sdk:checksum", false)?.InnerText.SafeTrim ();
		}
	}
}
