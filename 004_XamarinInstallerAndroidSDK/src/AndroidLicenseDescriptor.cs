/*
 * Pairs a descriptor for sdk:license entries, which is registered with Ignore set, with a license
 * component. The component is named license, its install and property update do nothing, and its
 * detection returns false.
 */
using System;

namespace Xamarin.Installer.AndroidSDK
{
	[AndroidComponent ("sdk:license", "license", typeof (AndroidComponentLicense), Ignore = true)]
	class AndroidLicenseDescriptor : AndroidComponentDescriptorBase
	{
		public AndroidLicenseDescriptor (Type componentType, Uri baseURL, bool xamarinMode)
			: base (componentType, baseURL, xamarinMode)
		{}

		protected override string GetInternalName ()
		{
			return "license";
		}
	}

	class AndroidComponentLicense : AndroidComponentBase
	{
		internal AndroidComponentLicense (AndroidSDKInstaller installer) : base (installer)
		{
		}

		public override string Name {
			get { return "license"; }
		}

		internal override void Install (string archivePath, string androidSdkRoot)
		{
		}

		/// <summary>
		/// Because detection returns false, a license component is never found under any SDK root.
		/// </summary>
		protected override bool Detect (string androidSdkRoot)
		{
			return false;
		}

		protected override void UpdateSourceProperties (string androidSdkRoot)
		{
		}
	}
}
