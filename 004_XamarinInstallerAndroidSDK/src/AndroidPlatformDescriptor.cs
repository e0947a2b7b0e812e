/*
 * Reads a platform package's metadata from either of two sources. A Xamarin-style manifest
 * supplies attributes with defaults, and a Google manifest supplies child elements. Both paths
 * fill in the API level, the version and its tag, the code name, the minimum tools revision and
 * the layoutlib spec. GetInternalName builds "android-" plus the code name or API level and caches
 * the result. AndroidLayoutlibSpec only carries an optional layoutlib API and revision.
 */
using System;
using System.Xml;

using Xamarin.Installer.Common;
using Xamarin.AndroidTools;

namespace Xamarin.Installer.AndroidSDK
{
	class AndroidLayoutlibSpec {
		public uint? Api { get; set; }
		public uint? Revision { get; set; }

		public AndroidLayoutlibSpec ()
		{
		}

		public AndroidLayoutlibSpec (uint api)
		{
			Api = api;
		}

		public AndroidLayoutlibSpec (uint api, uint revision)
		{
			Api = api;
			Revision = revision;
		}

		/// <summary>
		/// Both values may be null. A call with plain uint arguments binds to the more specific
		/// uint overloads instead.
		/// </summary>
		public AndroidLayoutlibSpec (uint? api, uint? revision = null)
		{
			Api = api;
			Revision = revision;
		}

		public override string ToString ()
		{
			return String.Format ("[AndroidLayoutlibSpec: Api={0}, Revision={1}]", Api, Revision);
		}
	}

	[AndroidComponent ("sdk:platform", "platform", typeof (AndroidComponentPlatform))]
	class AndroidPlatformDescriptor : AndroidComponentDescriptorBase
	{
		string internalName;

		public AndroidPlatformDescriptor (Type componentType, Uri baseURL, bool xamarinMode)
			: base (componentType, baseURL, xamarinMode)
		{
		}

		public string ApiLevel { get; private set; }
		public Version Version { get; private set; }
		public string VersionTag { get; private set; }
		public string CodeName { get; private set; }
		public uint MinToolsRev { get; private set; }
		public AndroidLayoutlibSpec Layoutlib { get; private set; }

		protected override void RetrieveInformationXamarin (XmlElement element, XmlNamespaceManager nsmgr)
		{
			base.RetrieveInformationXamarin (element, nsmgr);

			// The api attribute is required, while a missing version falls back to "0.0.0" and a
			// missing min-tools-rev falls back to 1.
			ApiLevel = GetAttributeWithDefault<string> (element, nsmgr, "api", null, true);
			ReadVersion (GetAttributeWithDefault (element, nsmgr, "version", "0.0.0"));
			CodeName = GetAttributeWithDefault<string> (element, nsmgr, "codename", null);
			MinToolsRev = GetAttributeWithDefault<uint> (element, nsmgr, "min-tools-rev", 1);

			// Missing layoutlib attributes leave Api and Revision null, but a spec object is
			// always created.
			Layoutlib = new AndroidLayoutlibSpec (GetAttributeWithDefault<uint?> (element, nsmgr, "layoutlib-api", null), GetAttributeWithDefault<uint?> (element, nsmgr, "layoutlib-revision", null));
		}

		protected override void RetrieveInformationGoogle (XmlElement element, XmlNamespaceManager nsmgr)
		{
			base.RetrieveInformationGoogle (element, nsmgr);

			XmlElement e = element.GetChildElement (nsmgr, "sdk:api-level", true);
			ApiLevel = e.InnerText.Trim ();

			ReadVersion (element, nsmgr);

			e = element.GetChildElement (nsmgr, "sdk:codename", false);
			if (e != null)
				CodeName = e.InnerText.Trim ();

			// Without min-tools-rev the minimum defaults to 1, the same as on the Xamarin path.
			e = element.GetChildElement (nsmgr, "sdk:min-tools-rev", false);
			if (e != null)
				MinToolsRev = uint.Parse (e.InnerText.Trim ());
			else
				MinToolsRev = 1;

			e = element.GetChildElement (nsmgr, "sdk:layoutlib", false);
			// A missing layoutlib element leaves Layoutlib unset, unlike the Xamarin path.
			if (e == null)
				return;
			uint? api = null;
			uint? revision = null;
			uint parsed;
			XmlElement sub = e.GetChildElement (nsmgr, "sdk:api", false);
			// Unparsable api or revision text becomes null instead of throwing, unlike api-level
			// and min-tools-rev.
			if (sub != null && UInt32.TryParse (sub.InnerText.Trim (), out parsed))
				api = parsed;
			sub = e.GetChildElement (nsmgr, "sdk:revision", false);
			if (sub != null && UInt32.TryParse (sub.InnerText.Trim (), out parsed))
				revision = parsed;
			Layoutlib = new AndroidLayoutlibSpec (api, revision);
		}

		void ReadVersion (XmlElement element, XmlNamespaceManager nsmgr)
		{
			ReadVersion (element.GetChildElement(nsmgr, "sdk:version", true).InnerText.Trim ());
		}

		void ReadVersion (string versionText)
		{
			string tag;
			Version version;
			if (!AndroidUtilities.ParsePlatformVersion (versionText, out version, out tag))
				Logger.Warning ("Failed to parse Aroid platform version from string '{0}'", versionText);
			else {
				Version = version ?? new Version (0, 0, 0, 0);
				VersionTag = tag ?? String.Empty;
			}
		}

		protected override string GetInternalName ()
		{
			// The name is computed on the first call and then cached, so CodeName and ApiLevel
			// must already be read by then. For example, a null code name with ApiLevel "19" gives
			// "android-19".
			if (String.IsNullOrEmpty (internalName))
				internalName = "android-" + (String.IsNullOrEmpty (CodeName) ? ApiLevel.ToString () : CodeName);

			return internalName;
		}
	}
}
