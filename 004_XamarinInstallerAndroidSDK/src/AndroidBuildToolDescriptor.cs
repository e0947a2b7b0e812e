/*
 * Describes one build tools revision of either catalogue; the revision itself is all it needs,
 * so the base reader does the work.
 */
using System;

namespace Xamarin.Installer.AndroidSDK
{
	[AndroidComponent ("sdk:build-tool", "build-tool", typeof (AndroidComponentBuildTool))]
	class AndroidBuildToolDescriptor : AndroidComponentDescriptorBase
	{
		public AndroidBuildToolDescriptor (Type componentType, Uri baseURL, bool xamarinMode)
			: base (componentType, baseURL, xamarinMode)
		{
		}

		public override bool IsEssential {
			get { return true; }
		}

		protected override string GetInternalName ()
		{
			return "build-tool-" + Revision;
		}
	}
}
