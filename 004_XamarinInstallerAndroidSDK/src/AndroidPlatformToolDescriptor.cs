/*
 * Describes the platform-tools package: it is marked essential, its default description is
 * "platform tools" and its internal name is always "platform-tool".
 */
using System;

namespace Xamarin.Installer.AndroidSDK
{
	[AndroidComponent ("sdk:platform-tool", "platform-tools", typeof (AndroidComponentPlatformTool))]
	class AndroidPlatformToolDescriptor : AndroidComponentDescriptorBase
	{
		protected override string DefaultDescription {
			get {
				return "platform tools";
			}
		}

		public override bool IsEssential {
			get {
				return true;
			}
		}

		public AndroidPlatformToolDescriptor (Type componentType, Uri baseURL, bool xamarinMode)
			: base (componentType, baseURL, xamarinMode)
		{
		}

		protected override string GetInternalName ()
		{
			return "platform-tool";
		}
	}
}
