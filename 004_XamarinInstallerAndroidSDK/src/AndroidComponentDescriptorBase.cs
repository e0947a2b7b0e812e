/*
 * Maps elements of the package catalogue XML to descriptor types and reads each element into a
 * descriptor holding its revision, description, license and downloadable archives. A static map,
 * built once from the attributes on the types in descriptorRegistry, links each element name to a
 * descriptor type, a component type and an ignore flag. CreateDescriptor looks an element up in
 * that map, builds the descriptor through reflection and at once calls RetrieveInformation. That
 * method reads either the Xamarin or the Google catalogue layout, depending on the mode given to
 * the constructor. Later, CreateComponent turns a descriptor into a component and initializes it,
 * and GetArchive picks an archive by OS, architecture and bit count.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;

using Kajabity.Tools.Java;

using Xamarin.Installer.Common;
using Xamarin.Installer.AndroidSDK.Properties;

namespace Xamarin.Installer.AndroidSDK
{
    abstract class AndroidComponentDescriptorBase
    {
        /// <summary>
        /// Whenever a new descriptor type is added to the system it must be added to this list as well or
        /// it will not be used by the installer to construct components.
        /// </summary>
        static readonly List<Type> descriptorRegistry = new List<Type> {
            typeof (AndroidPlatformToolDescriptor),
            typeof (AndroidPlatformDescriptor),
            typeof (AndroidToolDescriptor),
            typeof (AndroidDocDescriptor),
            typeof (AndroidSamplesDescriptor),
            typeof (AndroidSystemImageDescriptor),
            typeof (AndroidBuildToolDescriptor),
            typeof (AndroidLicenseDescriptor),
            typeof (AndroidSourceDescriptor),
            typeof (AndroidNDKDescriptor),
            typeof (AndroidAddonDescriptor)
        };

        /// <summary>
        /// This map is built during type initialization. Any InvalidOperationException from
        /// CreateComponentMap surfaces as a TypeInitializationException the first time the class is
        /// used, so one bad registry entry stops all descriptor creation.
        /// </summary>
        static readonly Dictionary <string, ElementDescriptor> componentTypeMap = CreateComponentMap (descriptorRegistry);
        /// <summary>
        /// Holds archives keyed by the selector from GetArchiveSelector, compared
        /// case-insensitively. It stays null until the first archive is added, and GetArchive
        /// treats null as no match.
        /// </summary>
        Dictionary <string, AndroidArchive>    archives;

        /// <summary>
        /// There is one entry per element name, so a descriptor type with one attribute yields two
        /// entries: one for its Google name and one for its Xamarin name.
        /// </summary>
        sealed class ElementDescriptor
        {
            public Type DescriptorType;
            public Type ComponentType;
            public bool Ignore;
            public bool XamarinMode;
        }

        #region Component-related Properties

        public Uri BaseURL {get; private set;}
        public string Revision {get; private set;}
        public string PreviewRevision {get; private set;}
        public string Description {get; private set;}
        public string DescriptionUrl {get; private set;}
        public string UsesLicense {get; private set;}
        public bool IsObsolete { get; private set; }
        public bool IsPreview { get; private set; }

        public List <AndroidAddonDependencyInfo> AddonsInfo { get; protected set; }

        /// <summary>
        /// Subclasses supply the name returned by Name, which also appears in the log messages of
        /// GetArchive and CreateComponent.
        /// </summary>
        protected abstract string GetInternalName ();

        public string Name {
            get {
                return GetInternalName ();
            }
        }

        protected virtual string DefaultDescription {
            get { return "Android component"; }
        }

        public virtual bool IsEssential {
            get { return false; }
        }

        protected bool XamarinMode { get; private set; }

        protected Type ComponentType { get; private set; }

        #endregion


        AndroidComponentDescriptorBase ()
        {
        }

        AndroidComponentDescriptorBase (Uri baseURL, bool xamarinMode)
        {
            if (baseURL == null)
                throw new ArgumentNullException ("baseURL");

            BaseURL = baseURL;
            XamarinMode = xamarinMode;
        }

        /// <summary>
        /// CreateDescriptor reaches this constructor through Activator.CreateInstance with (Type,
        /// Uri, bool) arguments. Every registered descriptor type therefore needs a public
        /// constructor of that shape that passes them here. A null URL, or a type not derived from
        /// AndroidComponentBase, throws.
        /// </summary>
        protected AndroidComponentDescriptorBase (Type componentType, Uri baseURL, bool xamarinMode)
            : this (baseURL, xamarinMode)
        {
            if (componentType == null)
                throw new ArgumentNullException ("componentType");

            if (!typeof (AndroidComponentBase).IsAssignableFrom (componentType))
                throw new ArgumentException ("type must derive from AndroidComponentBase", "componentType");

            ComponentType = componentType;
        }

        /// <summary>
        /// Both names on every attribute must be non-empty and unique across the whole registry,
        /// compared case-sensitively. A name used as the Google name of one type and the Xamarin
        /// name of another also counts as a duplicate and throws.
        /// </summary>
        static void AddElement (Dictionary <string, ElementDescriptor> componentMap, string elementName, Type descriptorType, AndroidComponentAttribute attr, bool xamarinMode)
        {
            if (String.IsNullOrEmpty (elementName))
                throw new InvalidOperationException (String.Format ("Internal error: Android SDK manifest element descriptor without element name defined ({0})", descriptorType.FullName));
            if (attr.ComponentType == null)
                throw new InvalidOperationException (String.Format ("Internal error: Android SDK manifest element descriptor without component type defined ({0})", descriptorType.FullName));
            if (componentMap.ContainsKey (elementName))
                throw new InvalidOperationException (String.Format ("Internal error: duplicate Android SDK manifest element descriptor ('{0}', {1})", elementName, descriptorType.FullName));

            componentMap [elementName] = new ElementDescriptor {
                DescriptorType = descriptorType,
                ComponentType = attr.ComponentType,
                Ignore = attr.Ignore,
                XamarinMode = xamarinMode
            };
        }

        static Dictionary <string, ElementDescriptor> CreateComponentMap (List <Type> registry)
        {
            if (registry == null || registry.Count == 0)
                throw new InvalidOperationException ("Internal error: no Android SDK manifest element descriptors defined");

            var ret = new Dictionary <string, ElementDescriptor> (StringComparer.Ordinal);
            foreach (Type type in registry) {
                // Null registry entries are skipped. A type without any AndroidComponentAttribute,
                // inherited ones included, throws.
                if (type == null)
                    continue;

                object[] attr = type.GetCustomAttributes (typeof (AndroidComponentAttribute), true);
                if (attr == null || attr.Length == 0)
                    throw new InvalidOperationException (String.Format ("Internal error: Android SDK manifest element descriptor without required metadata ({0})", type.FullName));

                bool validAttrFound = false;
                foreach (object o in attr) {
                    var a = o as AndroidComponentAttribute;
                    if (a == null)
                        continue;

                    // Each attribute adds two map entries, so a type carrying two attributes adds
                    // four.
                    AddElement (ret, a.ElementName.SafeTrim (), type, a, xamarinMode: false);
                    AddElement (ret, a.XamarinElementName.SafeTrim (), type, a, xamarinMode: true);
                    validAttrFound = true;
                }

                if (!validAttrFound)
                    throw new InvalidOperationException (String.Format ("Internal error: Android SDK manifest element descriptor with no valid metadata ({0})", type.FullName));
            }

            if (ret.Count == 0)
                throw new InvalidOperationException ("Internal error: no valid Android SDK manifest element descriptors defined");

            return ret;
        }

        public static AndroidComponentDescriptorBase CreateDescriptor (XmlElement element, XmlNamespaceManager nsmgr, Uri baseURL, bool xamarinMode)
        {
            if (element == null) {
                Logger.Error ("Unable to create Android SDK component descriptor - no element passed");
                return null;
            }

            ElementDescriptor elDesc;

            // XmlElement.Name is the qualified name including any prefix, so a match needs the
            // catalogue to use the same prefix as the registered name.
            if (!componentTypeMap.TryGetValue (element.Name, out elDesc) || elDesc == null) {
                Logger.Warning ("Cannot map element '{0}' to descriptor type.", element.Name);
                return null;
            }

            // Ignored elements and unknown elements both return null, so callers must expect null
            // for elements they should skip.
            if (elDesc.Ignore) {
                Logger.Debug ("Android SDK manifest element '{0}' is ignored", element.Name);
                return null;
            }

            AndroidComponentDescriptorBase ret;
            // A failure while constructing or reading a known element is logged and then becomes
            // an InvalidOperationException with no inner exception. Unlike an unknown element, it
            // aborts the caller.
            try {
                ret = (AndroidComponentDescriptorBase) Activator.CreateInstance (elDesc.DescriptorType, elDesc.ComponentType, baseURL, xamarinMode);
                ret.RetrieveInformation (element, nsmgr);
            } catch (Exception e) {
                Logger.Exception (String.Format ("Attempt to create descriptor for element '{0}' failed", element.Name), e);
                ret = null;
            }

            if (ret == null)
                throw new InvalidOperationException ("Invalid descriptor type");

            return ret;
        }

        /// <summary>
        ///  In order to create additional Android SDK manifest entry types we can:
        /// 
        ///  - Add the type to the list of descriptors in <see cref="descriptorRegistry"/>. This is the easiest method and probably the
        ///    best if our new entry requires different construction logic (eg. different <see cref="CreateComponent"/> implementation).
        ///  
        ///  - Add a new instance of <see cref="AndroidComponentAttribute"/> to an existing descriptor implementation (a single class
        ///    may have multiple attributes attached).
        /// </summary>
        public virtual AndroidComponentBase CreateComponent (string baseDownloadUrl, AndroidSDKInstaller installer)
        {
            Type componentType = ComponentType;
            if (componentType == null)
                throw new InvalidOperationException ("Component type not specified.");

            AndroidComponentBase ret;
            try {
                // The binding flags allow the constructor that takes the installer to be
                // non-public, as with the internal constructors of the component classes.
                ret = Activator.CreateInstance (componentType, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.CreateInstance, null, new object[] { installer }, null) as AndroidComponentBase;
            } catch (Exception e) {
                Logger.Exception (String.Format ("Attempt to create component from descriptor '{0}' failed", Name), e);
                ret = null;
            }

            if (ret == null)
                throw new InvalidOperationException ("Invalid component type");

            try {
                // Init receives this descriptor and the catalogue URL. A failure there is logged
                // with the descriptor's name and rethrown unchanged.
                ret.Init (this, BaseURL);
            } catch (Exception e) {
                Logger.Exception (String.Format ("Attempt to initialize component '{0}' failed", Name), e);
                throw;
            }

            return ret;
        }

        public AndroidArchive GetArchive (string os, string arch, uint osbits, bool quiet = false)
        {
            string selector = GetArchiveSelector (os, arch, osbits);
            AndroidArchive ret;

            // Only an exact selector match is returned, with no fallback. A request for linux,
            // x86, 32 bits does not find an archive stored as any, any, 0. The quiet flag only
            // suppresses the log message.
            if (archives == null || !archives.TryGetValue (selector, out ret)) {
                if (!quiet)
                    Logger.Error ("Archive {0}:{1}:{2} (OS:ARCH:BITS) in component '{3}' not found", os, arch, osbits, Name);
                return null;
            }

            return ret;
        }

        /// <summary>
        /// Trims both strings and replaces empty or missing ones with any, then joins the parts
        /// without separators. For example, (" linux ", null, 64) gives linuxany64.
        /// </summary>
        public static string GetArchiveSelector (string os, string arch, uint osbits)
        {
            os = os.SafeTrim ();
            if (String.IsNullOrEmpty (os))
                os = "any";

            arch = arch.SafeTrim ();
            if (String.IsNullOrEmpty (arch))
                arch = "any";

            return os + arch + osbits.ToString ();
        }

        void AddArchive (AndroidArchive archive)
        {
            if (archive == null)
                throw new ArgumentNullException ("archive");

            if (archives == null)
                archives = new Dictionary<string, AndroidArchive> (StringComparer.OrdinalIgnoreCase);

            string selector = GetArchiveSelector (archive.OS, archive.Arch, archive.OSBits);
            // A later archive with the same selector replaces the earlier one.
            archives [selector] = archive;
        }

        /// <summary>
        /// Reads the required sdk:revision child. If it has more than one child node, the method
        /// builds major.minor.micro and fills missing or blank parts with 0, so major 23 and minor
        /// 1 give 23.1.0. Otherwise it uses the element's trimmed text as it is, such as 7.
        /// </summary>
        void GetRevision (XmlElement element, XmlNamespaceManager nsmgr)
        {
            XmlElement revisionElement = element.GetChildElement (nsmgr, "sdk:revision", true);
            XmlNodeList nodes = revisionElement.ChildNodes;

            if (nodes.Count > 1) {
                string major, minor, micro;

                if (!revisionElement.GetChildValue ("sdk:major", out major) || String.IsNullOrWhiteSpace (major))
                    major = "0";

                if (!revisionElement.GetChildValue ("sdk:minor", out minor) || String.IsNullOrWhiteSpace (minor))
                    minor = "0";

                if (!revisionElement.GetChildValue ("sdk:micro", out micro) || String.IsNullOrWhiteSpace (micro))
                    micro = "0";

                Revision = major.Trim () + "." + minor.Trim () + "." + micro.Trim ();
            } else
                Revision = revisionElement.InnerText.Trim ();

            string preview;
            // PreviewRevision stays null unless sdk:preview holds non-blank text, and
            // AndroidComponentBuildTool.Init derives its IsPreview from this.
            if (!revisionElement.GetChildValue ("sdk:preview", out preview) || String.IsNullOrWhiteSpace (preview))
                 PreviewRevision = null;
             else
                 PreviewRevision = preview.Trim ();
        }

        protected void RetrieveInformation (XmlElement element, XmlNamespaceManager nsmgr)
        {
            // The constructor fixes XamarinMode, and CreateDescriptor calls this right after
            // construction, so subclass overrides of the two readers run at that moment.
            if (XamarinMode)
                RetrieveInformationXamarin (element, nsmgr);
            else
                RetrieveInformationGoogle (element, nsmgr);
        }

        protected virtual void RetrieveInformationXamarin (XmlElement element, XmlNamespaceManager nsmgr)
        {
            // The Xamarin layout keeps every value in attributes and reads archives from urls/url
            // without a namespace prefix.
            ReadUrls (element, nsmgr, "urls/url", true);

            // A missing revision attribute yields 0. A missing description falls back to
            // DefaultDescription, or to an empty string if that is null.
            Revision = GetAttributeWithDefault<string> (element, nsmgr, "revision", "0");
            IsObsolete = GetAttributeWithDefault<bool> (element, nsmgr, "obsolete", false);
            IsPreview = GetAttributeWithDefault<bool> (element, nsmgr, "preview", false);
            Description = GetAttributeWithDefault<string> (element, nsmgr, "description", DefaultDescription ?? String.Empty);
            DescriptionUrl = GetAttributeWithDefault<string> (element, nsmgr, "description-url", null);
            UsesLicense = GetAttributeWithDefault<string> (element, nsmgr, "license", null);
        }

        protected virtual void RetrieveInformationGoogle (XmlElement element, XmlNamespaceManager nsmgr)
        {
            // The Google layout uses namespaced child elements. Obsolete and preview are set by
            // the mere presence of their elements, whatever those contain.
            ReadUrls (element, nsmgr, "sdk:archives/sdk:archive", false);

            GetRevision (element, nsmgr);
            Description = GetChildWithDefault (element, nsmgr, "sdk:description", DefaultDescription ?? String.Empty);
            // Unlike the Xamarin reader, this reader turns a missing description URL into an empty
            // string rather than null.
            DescriptionUrl = GetChildWithDefault (element, nsmgr, "sdk:desc-url", String.Empty);

            IsObsolete = element.GetChildElement (nsmgr, "sdk:obsolete", false) != null;
            IsPreview = element.GetChildElement (nsmgr, "sdk:preview", false) != null;
            
            XmlElement usesLicenseElement = element.GetChildElement (nsmgr, "sdk:uses-license", false);
            string usesLicenseRef;
            // UsesLicense keeps its previous value, null for a new descriptor, when there is no
            // sdk:uses-license element or that element has no ref attribute.
            if (usesLicenseElement != null && usesLicenseElement.GetAttributeValue ("ref", out usesLicenseRef))
                UsesLicense = usesLicenseRef;
        }

        private void ReadUrls (XmlElement element, XmlNamespaceManager nsmgr, string xpath, bool xamarinMode)
        {
            XmlNodeList archiveNodes = element.SelectNodes (xpath, nsmgr);

            // Non-element nodes in the result are skipped. Each element becomes an AndroidArchive
            // built in the requested mode and is stored through AddArchive.
            foreach (XmlNode archiveNode in archiveNodes) {
                var archiveElement = archiveNode as XmlElement;
                if (archiveElement == null)
                    continue;

                AddArchive (new AndroidArchive (archiveElement, nsmgr, xamarinMode));
            }
        }

        protected virtual void RetrieveInformation (JavaProperties properties)
        {
        }

        protected string GetChildWithDefault (XmlElement element, XmlNamespaceManager nsmgr, string childName, string defaultValue = "", bool required = false)
        {
            XmlElement child = element.GetChildElement (nsmgr, childName, required);
            // A child that is present returns its trimmed text even when that text is empty. Only
            // an absent child gives the default.
            if (child != null)
                return child.InnerText.SafeTrim ();

            return defaultValue;
        }

        protected T GetAttributeWithDefault <T> (XmlElement element, XmlNamespaceManager nsmgr, string attributeName, T defaultValue=default(T), bool required = false)
        {
            T value;
            // A parsed value equal to default(T) counts as absent. So for a bool attribute that
            // parses as false, defaultValue is returned instead.
            if (element.GetAttributeValue<T> (attributeName, out value))
                if (!Object.Equals (value, default (T)))
                    return value;

            return defaultValue;
        }
    }
}
