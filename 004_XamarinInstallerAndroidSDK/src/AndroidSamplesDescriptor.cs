/*
 * Describes a samples package from a Google manifest, reading a required API level and an optional
 * code name. Its attribute marks the element as ignored.
 */
using System;
using System.Xml;

using Xamarin.Installer.Common;

namespace Xamarin.Installer.AndroidSDK
{
	[AndroidComponent ("sdk:sample", "sample-unsupported", typeof (AndroidComponentSamples), Ignore=true)]
	class AndroidSamplesDescriptor : AndroidComponentDescriptorBase
	{
		string internalName;

		public AndroidSamplesDescriptor (Type componentType, Uri baseURL, bool xamarinMode)
			: base (componentType, baseURL, xamarinMode)
		{
		}

		public uint ApiLevel { get; private set; }

		public string CodeName { get; private set; }

		protected override void RetrieveInformationGoogle (XmlElement element, XmlNamespaceManager nsmgr)
		{
			base.RetrieveInformationGoogle (element, nsmgr);

			XmlElement e = element.GetChildElement (nsmgr, "sdk:api-level", true);
			ApiLevel = uint.Parse (e.InnerText.Trim ());
			e = element.GetChildElement (nsmgr, "sdk:codename", false);
			if (e != null)
				CodeName = e.InnerText.Trim ();
		}

		protected override string GetInternalName ()
		{
			// The name is built once and cached. The code name is not used, so API level 19 gives
			// "samples/android-19" even when CodeName is set.
			if (String.IsNullOrEmpty (internalName))
				internalName = "samples/android-" + ApiLevel.ToString ();

			return internalName;
		}
	}
}
