/*
 * Describes the SDK tools entry. It always reports itself as essential, uses the fixed internal
 * name tool and the default description tools, and records the minimum platform-tools revision
 * read from either catalogue.
 */
using System;
using System.Xml;

using Xamarin.Installer.Common;

namespace Xamarin.Installer.AndroidSDK
{
	[AndroidComponent ("sdk:tool", "tools", typeof (AndroidComponentTool))]
	class AndroidToolDescriptor : AndroidComponentDescriptorBase
	{
		public AndroidToolDescriptor (Type componentType, Uri baseURL, bool xamarinMode)
			: base (componentType, baseURL, xamarinMode)
		{}

		protected override string DefaultDescription {
			get { return "tools"; }
		}

		public uint MinPlatformToolsRev { get; private set; }

		public override bool IsEssential {
			get { return true; }
		}

		protected override void RetrieveInformationXamarin (System.Xml.XmlElement element, System.Xml.XmlNamespaceManager nsmgr)
		{
			base.RetrieveInformationXamarin (element, nsmgr);
			// In the Xamarin catalogue, a missing attribute gives revision 0.
			MinPlatformToolsRev = this.GetAttributeWithDefault<uint> (element, nsmgr, "min-platform-tools-rev", 0, false);
		}

		protected override void RetrieveInformationGoogle (System.Xml.XmlElement element, System.Xml.XmlNamespaceManager nsmgr)
		{
			base.RetrieveInformationGoogle (element, nsmgr);
			// In Google's catalogue, the child text is trimmed and read with UInt32.Parse. This
			// throws on text that is not a number or is too large, such as 4294967296.
			MinPlatformToolsRev = UInt32.Parse (element.GetChildElement (nsmgr, "sdk:min-platform-tools-rev", true).InnerText.Trim ());
		}

		protected override string GetInternalName ()
		{
			return "tool";
		}
	}
}
