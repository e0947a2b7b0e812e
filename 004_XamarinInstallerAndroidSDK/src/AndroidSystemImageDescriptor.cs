/*
 * Describes a system image entry from either catalogue. The Xamarin catalogue gives API level, ABI
 * and tag as attributes, while Google's gives them as child elements. ABI defaults to armeabi-v7a
 * and tag id to default. Each add-on element becomes a dependency record through StoreAddon, which
 * copies the image's API level and tag. The internal name joins the API level, the ABI and the
 * add-on vendor ids, and it is cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using Kajabity.Tools.Java;

namespace Xamarin.Installer.AndroidSDK
{
	[AndroidComponent ("sdk:system-image", "system-image", typeof (AndroidComponentSystemImage))]
	class AndroidSystemImageDescriptor : AndroidComponentDescriptorBase
	{
		/// <summary>
		/// Cached by GetInternalName.
		/// </summary>
		string internalName;

		public AndroidSystemImageDescriptor (Type componentType, Uri baseURL, bool xamarinMode)
			: base (componentType, baseURL, xamarinMode)
		{
		}

		public string ApiLevel { get; private set; }
		public string Abi { get; private set; }
		public string TagId { get; private set; }
		public string TagDisplay { get; private set; }

		protected override void RetrieveInformationXamarin (XmlElement element, XmlNamespaceManager nsmgr)
		{
			base.RetrieveInformationXamarin (element, nsmgr);

			// ApiLevel must be set before the add-on loop below, because StoreAddon copies it into
			// every record.
			ApiLevel    = this.GetAttributeWithDefault<string> (element, nsmgr, "api", null, true);
			Abi         = this.GetAttributeWithDefault<string> (element, nsmgr, "abi", "armeabi-v7a", false);
			TagId       = this.GetAttributeWithDefault<string> (element, nsmgr, "tag-id", "default", false);
			TagDisplay  = this.GetAttributeWithDefault<string> (element, nsmgr, "tag-display", null, false);

			XmlNodeList nodes = element.SelectNodes ("addon", nsmgr);
			// When there are no addon elements, the method returns without touching AddonsInfo.
			if (nodes?.Count == null || nodes?.Count == 0)
				return;

			foreach (XmlNode node in nodes) {
				var addonElement = node as XmlElement;
				if (addonElement == null)
					continue;

				// Each add-on takes this image's tag id and tag display. Its unsure flag is read
				// from the add-on element and defaults to false.
				StoreAddon (
					this.GetAttributeWithDefault<string> (addonElement, nsmgr, "vendor-id", null, true),
					this.GetAttributeWithDefault<string> (addonElement, nsmgr, "vendor-display", null, true),
					TagId,
					TagDisplay,
					this.GetAttributeWithDefault<bool> (addonElement, nsmgr, "unsure", false, true)
				);
			}
		}

		protected override void RetrieveInformationGoogle (XmlElement element, XmlNamespaceManager nsmgr)
		{
			base.RetrieveInformationGoogle (element, nsmgr);

			// In Google mode, a missing API level or tag display becomes an empty string rather
			// than null.
			ApiLevel    = GetChildWithDefault (element, nsmgr, "sdk:api-level", String.Empty, false);
			Abi         = GetChildWithDefault (element, nsmgr, "sdk:abi", "armeabi-v7a", false);
			TagId       = GetChildWithDefault (element, nsmgr, "sdk:tag-id", "default", false);
			TagDisplay  = GetChildWithDefault (element, nsmgr, "sdk:tag-display", String.Empty, false);

			XmlNodeList nodes = element.SelectNodes ("sdk:add-on", nsmgr);
			if (nodes?.Count == null || nodes?.Count == 0)
				return;

			foreach (XmlNode node in nodes) {
				var addonElement = node as XmlElement;
				if (addonElement == null)
					continue;

				// Google add-ons always record unsure as false.
				StoreAddon (
					GetChildWithDefault (addonElement, nsmgr, "vendor-id", String.Empty, true),
					GetChildWithDefault (addonElement, nsmgr, "vendor-display", String.Empty, true),
					TagId,
					TagDisplay,
					false
				);
			}
		}

		/// <summary>
		/// Throws ArgumentException when the vendor id or vendor display is null or empty. The
		/// AddonsInfo list is created on first use.
		/// </summary>
		void StoreAddon (string vendorId, string vendorDisplay, string nameId, string nameDisplay, bool unsure)
		{
			if (String.IsNullOrEmpty (vendorId))
				throw new ArgumentException ("vendorId");

			if (String.IsNullOrEmpty (vendorDisplay))
				throw new ArgumentException ("vendorDisplay");

			if (AddonsInfo == null)
				AddonsInfo = new List<AndroidAddonDependencyInfo> ();

			AddonsInfo.Add (new AndroidAddonDependencyInfo {
				ApiLevel      = ApiLevel,
				NameDisplay   = nameDisplay,
				NameId        = nameId,
				VendorDisplay = vendorDisplay,
				VendorId      = vendorId,
				Unsure        = unsure
			});
		}

		protected override string GetInternalName ()
		{
			// For example, API level 23, ABI x86 and add-ons with vendor ids google and intel give
			// system-image-23-x86-google_intel. The name always starts with system-image, so it is
			// never empty and stays fixed after the first call.
			if (String.IsNullOrEmpty (internalName))
				internalName = String.Join ("-", "system-image", ApiLevel, Abi, FormatAddonVendors (AddonsInfo));

			return internalName;
		}

		internal static string FormatAddonVendors (List<AndroidAddonDependencyInfo> addons)
		{
			// A null or empty list yields default. Otherwise the vendor ids are joined with
			// underscores in list order.
			if (addons?.Count == null || addons?.Count == 0)
				return "default";

			return String.Join ("_", addons.Select (adi => adi.VendorId));
		}
	}
}
