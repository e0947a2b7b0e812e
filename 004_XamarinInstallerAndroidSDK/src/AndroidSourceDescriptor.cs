/*
 * Pairs a descriptor for sdk:source entries, which is registered with Ignore set, with a source
 * component. The component is named source, its install and property update do nothing, and its
 * detection returns false.
 */
using System;

namespace Xamarin.Installer.AndroidSDK
{
	[AndroidComponent ("sdk:source", "source-unsupported", typeof (AndroidComponentSource), Ignore = true)]
	class AndroidSourceDescriptor : AndroidComponentDescriptorBase
	{
		public AndroidSourceDescriptor (Type componentType, Uri baseURL, bool xamarinMode)
			: base (componentType, baseURL, xamarinMode)
		{}

		protected override string GetInternalName ()
		{
			return "source";
		}
	}

	class AndroidComponentSource : AndroidComponentBase
	{
		internal AndroidComponentSource (AndroidSDKInstaller installer) : base (installer)
		{
		}

		public override string Name {
			get { return "source"; }
		}

		internal override void Install (string archivePath, string androidSdkRoot)
		{
		}

		/// <summary>
		/// Because detection returns false, a source component is never found under any SDK root.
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
