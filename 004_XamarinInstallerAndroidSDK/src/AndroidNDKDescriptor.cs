/*
 * Describes an NDK release from either catalogue. In the Xamarin catalogue, release and release
 * tag are attributes. For Google's entry, a shared utility parses both from the element and is
 * also given the base URL.
 */
using System;
using System.Xml;

namespace Xamarin.Installer.AndroidSDK
{
	[AndroidComponent ("sdk:ndk", "ndk", typeof (AndroidComponentNDK))]
	class AndroidNDKDescriptor : AndroidComponentDescriptorBase
	{
		string internalName;

		public AndroidNDKDescriptor (Type componentType, Uri baseURL, bool xamarinMode)
			: base (componentType, baseURL, xamarinMode)
		{
		}

		public string Release { get; private set; }
		public string ReleaseTag { get; private set; }

		protected override void RetrieveInformationXamarin (XmlElement element, XmlNamespaceManager nsmgr)
		{
			base.RetrieveInformationXamarin (element, nsmgr);

			Release    = this.GetAttributeWithDefault<string> (element, nsmgr, "release", null, true);
			ReleaseTag = this.GetAttributeWithDefault<string> (element, nsmgr, "release-tag", null, true);
		}

		protected override void RetrieveInformationGoogle (XmlElement element, XmlNamespaceManager nsmgr)
		{
			base.RetrieveInformationGoogle (element, nsmgr);

			string release, releaseTag;
			AndroidUtilities.ParseNDKVersionFromGoogleManifest (element, nsmgr, BaseURL, out release, out releaseTag);
			Release = release;
			ReleaseTag = releaseTag;
		}

		protected override string GetInternalName ()
		{
			if (String.IsNullOrEmpty (internalName))
				internalName = $"android-ndk-r{Release}{ReleaseTag}";

			return internalName;
		}
	}
}
