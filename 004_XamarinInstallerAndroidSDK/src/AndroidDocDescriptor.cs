/*
 * Describes the documentation package from a Google repository manifest, reading a required API
 * level and an optional code name. The attribute marks the "sdk:doc" element as ignored, and the
 * internal name is always "doc".
 */
using System;
using System.Xml;

using Xamarin.Installer.Common;

namespace Xamarin.Installer.AndroidSDK
{
	[AndroidComponent ("sdk:doc", "doc-unsupported", typeof (AndroidComponentDoc), Ignore=true)]
	class AndroidDocDescriptor : AndroidComponentDescriptorBase
	{
		public string CodeName { get; private set; }
		public uint ApiLevel { get; private set; }

		protected override string DefaultDescription {
			get {
				return "documentation";
			}
		}

		public AndroidDocDescriptor (Type componentType, Uri baseURL, bool xamarinMode)
			: base (componentType, baseURL, xamarinMode)
		{
		}

		protected override void RetrieveInformationGoogle (XmlElement element, XmlNamespaceManager nsmgr)
		{
			base.RetrieveInformationGoogle (element, nsmgr);

			// uint.Parse throws on non-numeric or negative text, so a malformed api-level fails
			// the whole read.
			ApiLevel = uint.Parse (element.GetChildElement (nsmgr, "sdk:api-level", true).InnerText.Trim ());

			XmlElement el = element.GetChildElement (nsmgr, "sdk:codename", false);
			if (el != null)
				CodeName = el.InnerText.Trim ();
		}

		protected override string GetInternalName ()
		{
			return "doc";
		}
	}
}
