/*
 * Builds one manifest entry from an XML element. The constructor first reads a few boolean and
 * ordering attributes, then walks the direct child elements in document order. Each child is
 * dispatched by name through a case-insensitive handler table, and unrecognized names are kept as
 * text for dynamic lookup. A repeated element such as Name overwrites the earlier value, while AVD
 * and ManualInstructions entries accumulate. The AdditionalDownloads handler reuses the Url
 * handler under a flag that redirects its output into a list. After parsing, a non-empty File
 * clears Url, and the cached FileExtension and IsExternal decide whether the item's extension is
 * handled internally.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Xml;

using Xamarin.Installer.AndroidSDK;
using Xamarin.Installer.Common;

namespace Xamarin.Web.Installer
{
	/// <summary>
	/// Derives from DynamicObject so that extra manifest elements can be read as dynamic members
	/// through TryGetMember.
	/// </summary>
	public sealed class UpdateInfo : DynamicObject
	{
		public bool SelectedByDefault { get; private set; } = true;
		public int UIOrder { get; private set; } = -1;

		/// <summary>
		/// Extensions the installer handles itself, looked up case-insensitively by IsExternal; an
		/// entry set to false would make that extension count as external.
		/// </summary>
		Dictionary <string, bool>                   internallyHandledExtensions;
		/// <summary>
		/// Created on the first unknown element; keys compare case-insensitively, so &lt;Foo&gt;
		/// and &lt;foo&gt; merge into one entry.
		/// </summary>
		Dictionary <string, object>                 extraElements;
		Dictionary <string, Action <XmlElement>>    elementHandlers;
		/// <summary>
		/// Cache for FileExtension; null means it has not been found yet or File has no extension.
		/// </summary>
		string                                      extension;
		/// <summary>
		/// Cache for IsExternal; null until the first read.
		/// </summary>
		bool?                                       external;
		/// <summary>
		/// True only while HandleAdditionalDownloadsElement runs, so HandleUrlElement sends Url
		/// children into AdditionalUrls instead of the main download fields.
		/// </summary>
		bool                                        insideAdditionalDownloads;

		public UpdateInfo (XmlElement element, uint index)
		{
			if (element == null)
				throw new ArgumentNullException ("element");

			bool boolValue;
			// Each attribute falls back to a default when GetAttributeValue reports failure: not
			// selectable, selected by default, not long running, not Xamarin, and UIOrder -1.
			if (element.GetAttributeValue <bool> ("Selectable", out boolValue)) {
				IsSelectable = boolValue;
			} else
				IsSelectable = false;

			if (element.GetAttributeValue <bool> ("SelectedByDefault", out boolValue)) {
				SelectedByDefault = boolValue;
			} else
				SelectedByDefault = true;

			if (element.GetAttributeValue <bool> ("Long", out boolValue)) {
				IsLongRunning = boolValue;
			} else
				IsLongRunning = false;

			if (element.GetAttributeValue <bool> ("IsXamarin", out boolValue)) {
				IsXamarin = boolValue;
			} else
				IsXamarin = false;

			int intValue;
			if (element.GetAttributeValue <int> ("UIOrder", out intValue)) {
				UIOrder = intValue;
			} else
				UIOrder = -1;

			internallyHandledExtensions = new Dictionary <string, bool> (StringComparer.OrdinalIgnoreCase) {
				{ ".msi", true },
				{ ".zip", true }
			};

			// Names compare case-insensitively; SystemImageABIs and SystemImageTags share one
			// handler that branches on the element name.
			elementHandlers = new Dictionary <string, Action <XmlElement>> (StringComparer.OrdinalIgnoreCase) {
				{ "Name", HandleNameElement },
				{ "Version", HandleVersionElement },
				{ "VersionTag", HandleVersionTagElement },
				{ "Url",  HandleUrlElement },
				{ "AdditionalDownloads", HandleAdditionalDownloadsElement },
				{ "RequiresAdminRights", HandleRequiresAdminRightsElement },
				{ "MsiProductName", HandleMsiProductNameElement },
				{ "MsiUpgradeCode", HandleMsiUpgradeCodeElement },
				{ "GenericName", HandleGenericNameElement },
				{ "File", HandleFileElement },
				{ "AVD", HandleAvdElement },
				{ "IncompatibleVersions", HandleIncompatibleVersionsElement },
				{ "NDK", HandleNDKComponent },
				{ "SystemImageABIs", HandleSystemImageOptions },
				{ "SystemImageTags", HandleSystemImageOptions },
				{ "DependsOn", HandleDependsOnElement },
				{ "RequiresXcode", HandleRequiresXcodeElement },
				{ "RequiredXcodeVersion", HandleRequiredXcodeVersionElement },
				{ "Disables", HandleDisablesElement },
				{ "SelectionOptions", HandleSelectionOptionsElement },
				{ "ManualInstructions", HandleManualInstructionsElement },
				{ "IsAppleJava", HandleIsAppleJavaElement },
				{ "UpdateVersion", HandleUpdateVersionElement },
				{ "Note", HandleNoteElement },
			};

			ManifestIndex = index;
			UpdateElement = element;

			// Only direct children are visited; text, comment and other non-element nodes are
			// skipped, and nested content is left to each handler.
			foreach (XmlNode node in element.ChildNodes) {
				var e = node as XmlElement;
				if (e == null)
					continue;

				InvokeElementHandler (e);
			}

			// A local File takes precedence: clearing Url makes NeedsDownload false and leaves
			// IsExternal to rely on the file's extension alone.
			if (!String.IsNullOrEmpty (File))
				Url = null;
		}

		void InvokeElementHandler (XmlElement e)
		{
			Action <XmlElement> action = null;
			// A name with no entry, or with a null entry, falls back to HandleUnknownElement,
			// which keeps the element's text.
			if (!elementHandlers.TryGetValue (e.Name, out action) || action == null)
				action = HandleUnknownElement;
			
			action (e);
		}

		IList <string> ReadCommaSeparatedList (XmlElement element, bool readOnly = true)
		{
			if (element == null)
				throw new ArgumentNullException ("element");

			return Utilities.ReadCommaSeparatedList (element.InnerText, readOnly);
		}

		void HandleNoteElement (XmlElement element)
		{
			Note = element.InnerText.Trim ();
		}

		void HandleUpdateVersionElement (XmlElement element)
		{
			UpdateVersion = element.InnerText.Trim ();
		}

		void HandleIsAppleJavaElement (XmlElement element)
		{
			// Unrecognized text counts as false; see ParseBooleanElement.
			IsAppleJava = ParseBooleanElement (element.InnerText);
		}

		void HandleManualInstructionsElement (XmlElement element)
		{
			if (ManualInstructionsRoot == null)
				ManualInstructionsRoot = new List <XmlNode> ();

			// Stores a detached deep copy, so later edits to the manifest tree do not change it;
			// each ManualInstructions element adds one entry.
			ManualInstructionsRoot.Add (element.CloneNode (true));
		}

		void HandleSelectionOptionsElement (XmlElement element)
		{
			var options = new List <UpdateSelectionOption> ();

			foreach (XmlNode node in element.ChildNodes) {
				var e = node as XmlElement;
				// Only children named exactly Option (case-sensitive) are read; other children are
				// ignored.
				if (e == null || String.Compare ("Option", e.Name, StringComparison.Ordinal) != 0)
					continue;

				string optionId;
				// Id and Name are required, and a missing one aborts reading the whole entry;
				// Selected defaults to true.
				if (!e.GetAttributeValue <string> ("Id", out optionId))
					throw new InvalidOperationException ("Missing attribute 'Id' from selection option");

				string optionName;
				if (!e.GetAttributeValue <string> ("Name", out optionName))
					throw new InvalidOperationException ("Missing attribute 'Name' from selection option");

				bool selected;
				if (!e.GetAttributeValue <bool> ("Selected", out selected))
					selected = true;
				options.Add (new UpdateSelectionOption (optionId, optionName) { Selected = selected });
			}

			// An element with no Option children leaves SelectionOptions as it was, which is null
			// unless an earlier SelectionOptions element set it.
			if (options.Count == 0)
				return;

			SelectionOptions = options;
		}

		void HandleDisablesElement (XmlElement element)
		{
			DisablesSoftwareItems = ReadCommaSeparatedList (element, readOnly: true);
		}

		void HandleUnknownElement (XmlElement element)
		{
			if (extraElements == null)
				extraElements = new Dictionary <string, object> (StringComparer.OrdinalIgnoreCase);

			string value = element.InnerText;
			string name = element.Name;

			// A repeated unknown element appends its text to the stored string with no separator,
			// e.g. <Tag>a</Tag><Tag>b</Tag> stores "ab".
			if (extraElements.ContainsKey (name))
				extraElements [name] += value;
			else
				extraElements [name] = value;
		}

		void HandleDependsOnElement (XmlElement element)
		{
			DependsOn = ReadCommaSeparatedList (element);
		}

		void HandleIncompatibleVersionsElement (XmlElement element)
		{
			// Reuses the existing matcher, so several IncompatibleVersions elements add to one set
			// of operations.
			VersionMatcher matcher = IncompatibleVersions;

			if (matcher == null)
				matcher = new VersionMatcher ();

			foreach (XmlNode node in element.ChildNodes) {
				var e = node as XmlElement;
				if (e == null)
					continue;

				Version version;
				// An unparseable version is logged and skipped rather than failing the entry;
				// Version.TryParse needs at least major.minor, so "5" is skipped.
				if (!System.Version.TryParse (e.InnerText.Trim (), out version)) {
					Log.Error ("Failed to parse text '{0}' as version", e.InnerText);
					continue;
				}

				// Operator names are matched case-sensitively; an unknown operator is logged and
				// its version is ignored.
				switch (e.Name) {
					case "lt":
						matcher.LessThan (version);
						break;

					case "le":
						matcher.LessOrEqual (version);
						break;

					case "eq":
						matcher.Equal (version);
						break;

					case "ge":
						matcher.GreaterOrEqual (version);
						break;

					case "gt":
						matcher.Greater (version);
						break;

					case "not":
						matcher.Not (version);
						break;

					default:
						Log.Error ("Invalid version comparison operator '{0}'", e.Name);
						break;
				}
			}

			// A new matcher is kept only when HasOperations reports true; an existing matcher was
			// already updated in place.
			if (matcher.HasOperations && IncompatibleVersions == null)
				IncompatibleVersions = matcher;
		}

		void HandleNDKComponent (XmlElement element)
		{
			// The XPath picks a Url child with no architecture attribute as the generic link, and
			// those with architecture 32 or 64 as the specific links.
			var ndk = new NdkInfo {
				Version = element.GetChildValue ("Version"),
				Url = element.SelectSingleElementValue ("./Url[not(@architecture)]"),
				Url32Bit = element.SelectSingleElementValue ("./Url[@architecture='32']"),
				Url64Bit = element.SelectSingleElementValue ("./Url[@architecture='64']"),
				TargetDir = element.GetChildValue ("TargetDir"),
			};

			string versionTag;
			// VersionTag is normalized to an empty string when it is missing or null.
			if (element.GetChildValue <string> ("VersionTag", out versionTag))
				ndk.VersionTag = versionTag ?? String.Empty;
			else
				ndk.VersionTag = String.Empty;

			// A later NDK element replaces this one entirely.
			NDK = ndk;
		}

		/// <summary>
		/// Parses case-insensitively and throws, naming the element and the text, for empty or
		/// unrecognized values, so a bad emulator setting aborts reading the entry.
		/// </summary>
		T ParseAVDEnum <T> (string value, string elementName) where T: struct
		{
			value = value.SafeTrim ();
			if (!String.IsNullOrEmpty (value)) {
				T ret;
				if (Enum.TryParse <T> (value, true, out ret))
					return ret;
			}
			throw new InvalidOperationException (String.Format ("Unknown AVD {0} '{1}' in the manifest", elementName, value));
		}

		void HandleSystemImageOptions (XmlElement element)
		{
			// Both option elements fill the same object, so Tags and ABIs can come from separate
			// elements in either order.
			if (SystemImageOptions == null)
				SystemImageOptions = new AndroidSystemImageOptions ();

			bool downloadAll;

			// The tags name is compared with exact case, while the ABIs name ignores case; any
			// other name throws.
			if (element.LocalName == "SystemImageTags") {
				if (element.GetAttributeValue <bool> ("downloadAll", out downloadAll))
					SystemImageOptions.DownloadAllTags = downloadAll;
				// Falls back to a single "default" tag when the list reader returns null.
				SystemImageOptions.Tags = Utilities.ReadCommaSeparatedList (element.InnerText.SafeTrim (), readOnly: true) ?? new List <string> { Constants.Android.DefaultTag };
			} else if (String.Equals (element.LocalName, "SystemImageABIs", StringComparison.OrdinalIgnoreCase)) {
				if (element.GetAttributeValue <bool> ("downloadAll", out downloadAll))
					SystemImageOptions.DownloadAllABIs = downloadAll;
				IList <string> abiNames = Utilities.ReadCommaSeparatedList (element.InnerText.SafeTrim (), readOnly: false);

				if (abiNames != null) {
					// ToList parses every ABI immediately, so one unknown name throws here; a null
					// list leaves any earlier ABIs in place.
					SystemImageOptions.ABIs = abiNames.Select (abiName => ParseAVDEnum <AndroidSystemImageAbi> (abiName.SafeTrim (), element.Name)).ToList ();
				}
			} else
				throw new InvalidOperationException (String.Format ("Unsupported system image option tag '{0}'", element.Name));
				
		}

		void HandleAvdElement (XmlElement element)
		{
			// Each optional child is applied only when GetChildValue reports success; absent
			// children keep AvdInfo's own defaults.
			var avd = new AvdInfo ();
			avd.Name = element.GetChildValue ("Name");
			avd.SkinName = element.GetChildValue ("SkinName");

			bool boolValue;
			if (element.GetChildValue <bool> ("SkinDynamic", out boolValue))
				avd.SkinDynamic = boolValue;

			string basePlatform;
			if (element.GetChildValue <string> ("BasePlatform", out basePlatform))
				avd.BasePlatform = basePlatform;

			uint uintValue;
			if (element.GetChildValue <uint> ("SdCardSize", out uintValue)) {
				avd.SdCardSize = uintValue;
			}

			if (element.GetChildValue <uint> ("RamSize", out uintValue)) {
				avd.RamSize = uintValue;
			}

			if (element.GetChildValue <uint> ("LcdDensity", out uintValue)) {
				avd.LcdDensity = uintValue;
			}

			if (element.GetChildValue <bool> ("Accelerometer", out boolValue)) {
				avd.Accelerometer = boolValue;
			}

			if (element.GetChildValue <bool> ("AudioOutput", out boolValue)) {
				avd.AudioOutput = boolValue;
			}

			if (element.GetChildValue <bool> ("AudioInput", out boolValue)) {
				avd.AudioInput = boolValue;
			}

			string stringValue;
			if (element.GetChildValue <string> ("CameraBack", out stringValue)) {
				avd.CameraBack = ParseAVDEnum <AVDCameraType> (stringValue, "CameraBack");
			}
			// CameraFront is tried first, and Camera is read only when CameraFront is absent.
			if (element.GetChildValue <string> ("CameraFront", out stringValue) || element.GetChildValue <string> ("Camera", out stringValue)) {
				avd.CameraFront = ParseAVDEnum <AVDCameraType> (stringValue, "CameraFront/Camera");
			}

			if (element.GetChildValue <bool> ("Battery", out boolValue)) {
				avd.Battery = boolValue;
			}

			if (element.GetChildValue <bool> ("TouchScreen", out boolValue)) {
				avd.TouchScreen = boolValue;
			}

			if (element.GetChildValue <bool> ("Gps", out boolValue)) {
				avd.Gps = boolValue;
			}

			if (element.GetChildValue <bool> ("GsmModem", out boolValue)) {
				avd.GsmModem = boolValue;
			}

			if (element.GetChildValue <uint> ("HeapSize", out uintValue)) {
				avd.HeapSize = uintValue;
			}

			if (element.GetChildValue <bool> ("KeyboardLid", out boolValue)) {
				avd.KeyboardLid = boolValue;
			}

			if (element.GetChildValue <bool> ("Keyboard", out boolValue)) {
				avd.Keyboard = boolValue;
			}

			if (element.GetChildValue <bool> ("MainKeys", out boolValue)) {
				avd.MainKeys = boolValue;
			}

			if (element.GetChildValue <bool> ("GPU", out boolValue)) {
				avd.GPUEnabled = boolValue;
			}

			if (element.GetChildValue <bool> ("OrientationSensor", out boolValue)) {
				avd.OrientationSensor = boolValue;
			}

			if (element.GetChildValue <bool> ("ProximitySensor", out boolValue)) {
				avd.ProximitySensor = boolValue;
			}

			if (element.GetChildValue <bool> ("TrackBall", out boolValue)) {
				avd.TrackBall = boolValue;
			}

			if (element.GetChildValue <bool> ("DPad", out boolValue)) {
				avd.DPad = boolValue;
			}

			if (element.GetChildValue <string> ("SystemImageKinds", out stringValue)) {
				// Duplicate kinds are removed by exact text match.
				IList <string> kinds = Utilities.ReadCommaSeparatedList (stringValue.SafeTrim (), false);
				if (kinds != null)
					avd.Tags = kinds.Distinct ().ToList ();
			}
			// Guarantees at least one tag: missing, null or empty kinds become a single "default".
			if (avd.Tags == null || avd.Tags.Count == 0)
				avd.Tags = new List <string> { Constants.Android.DefaultTag };

			if (element.GetChildValue <uint> ("DataPartitionSize", out uintValue)) {
				avd.DataPartitionSize = uintValue;
			}

			// Duplicate ABIs are skipped, and a parsed but empty list becomes Any; when the list
			// reader returns null, ABIs is set to null.
			if (element.GetChildValue <string> ("ABIs", out stringValue)) {
				IList <string> abiNames = Utilities.ReadCommaSeparatedList (stringValue.SafeTrim (), false);
				List <AndroidSystemImageAbi> abis = null;

				if (abiNames != null) {
					abis = new List <AndroidSystemImageAbi> ();
					foreach (string abiName in abiNames) {
						AndroidSystemImageAbi abi = ParseAVDEnum <AndroidSystemImageAbi> (abiName, "ABIs");

						if (abis.Contains (abi))
							continue;
						abis.Add (abi);
					}

					if (abis.Count == 0)
						abis.Add (AndroidSystemImageAbi.Any);
				}
				avd.ABIs = abis;
			}

			if (element.GetChildValue <string> ("CPUModel", out stringValue)) {
				// An empty CPUModel and a CPUCores of 0 are ignored, keeping AvdInfo's defaults.
				if (!String.IsNullOrEmpty (stringValue))
					avd.CPUModel = stringValue;
			}

			if (element.GetChildValue <uint> ("CPUCores", out uintValue)) {
				if (uintValue >= 1)
					avd.CPUCores = uintValue;
			}

			// Each AVD element appends one emulator definition.
			if (AVDs == null)
				AVDs = new List <AvdInfo> ();
			AVDs.Add (avd);
		}

		void HandleVersionTagElement (XmlElement element)
		{
			VersionTag = element.InnerText.Trim ();
		}

		void HandleMsiProductNameElement (XmlElement element)
		{
			MsiProductName = element.InnerText.Trim ();
		}

		void HandleMsiUpgradeCodeElement (XmlElement element)
		{
			// Blank text yields Guid.Empty; non-blank text that is not a GUID makes Guid.Parse
			// throw FormatException and aborts the entry.
			string id = element.InnerText.Trim ();
			if (!String.IsNullOrEmpty (id))
				MsiUpgradeCode = Guid.Parse (id);
			else
				MsiUpgradeCode = Guid.Empty;
		}

		void HandleVersionElement (XmlElement element)
		{
			Version = element.InnerText.Trim ();
		}

		void HandleGenericNameElement (XmlElement element)
		{
			GenericName = element.InnerText.Trim ();
		}

		bool ParseBooleanElement (string v)
		{
			// Text is trimmed and lowercased before parsing; blank or unparseable text such as
			// "yes" or "1" returns false, while " TRUE " returns true.
			string txt = (v ?? String.Empty).Trim ();
			bool value;
			if (!String.IsNullOrEmpty (txt)) {
				if (!Boolean.TryParse (txt.ToLowerInvariant (), out value)) {
					return false;
				}
			} else
				value = false;

			return value;
		}

		void HandleRequiresAdminRightsElement (XmlElement element)
		{
			NeedsAdminRights = ParseBooleanElement (element.InnerText);
		}

		void HandleRequiresXcodeElement (XmlElement element)
		{
			RequiresXcode = ParseBooleanElement (element.InnerText);
		}

		void HandleRequiredXcodeVersionElement (XmlElement element)
		{
			// Unlike the other text elements, this value keeps its surrounding whitespace.
			RequiredXcodeVersion = element.InnerText;
		}

		void HandleUrlElement (XmlElement element)
		{
			string url = element.InnerText.Trim ();

			// Outside AdditionalDownloads the architecture attribute picks the target: 32 sets
			// Url32Bit, 64 sets Url64Bit, and any other value or no attribute sets Url; a repeated
			// element overwrites the earlier link.
			if (!insideAdditionalDownloads) {
				int architecture;
				if (element.GetAttributeValue <int> ("architecture", out architecture)) {
					switch (architecture) {
						case 32:
							Url32Bit = url;
							break;

						case 64:
							Url64Bit = url;
							break;

						default:
							Url = url;
							break;
					}
				} else
					Url = url;
				return;
			}

			bool quiet;
			// Inside AdditionalDownloads each Url becomes an AdditionalUrl; quiet defaults to
			// false.
			if (!element.GetAttributeValue <bool> ("quiet", out quiet))
				quiet = false;

			if (AdditionalUrls == null)
				AdditionalUrls = new List <AdditionalUrl> ();

			Dictionary <string, string> data = null;
			string id = null;
			string description = null;
			// The quiet, id and description attributes (case-insensitive) are taken out, and every
			// other attribute goes into Data, with the first occurrence winning. Data stays null
			// only when the element has no attributes at all; a lone quiet attribute yields an
			// empty Data.
			if (element.HasAttributes) {
				data = new Dictionary <string, string> (StringComparer.OrdinalIgnoreCase);
				foreach (XmlAttribute attribute in element.Attributes) {
					if (attribute == null || data.ContainsKey (attribute.Name))
						continue;

					if (String.Compare ("quiet", attribute.Name, StringComparison.OrdinalIgnoreCase) == 0)
						continue;

					if (String.Compare ("description", attribute.Name, StringComparison.OrdinalIgnoreCase) == 0) {
						description = attribute.Value;
						continue;
					}

					if (String.Compare ("id", attribute.Name, StringComparison.OrdinalIgnoreCase) == 0) {
						id = attribute.Value;
						continue;
					}

					data [attribute.Name] = attribute.Value;
				}
			}

			AdditionalUrls.Add (new AdditionalUrl {
				Id = id,
				Description = description,
				Url = url,
				Quiet = quiet,
				Data = data
			});
		}

		void HandleAdditionalDownloadsElement (XmlElement element)
		{
			// The flag reroutes HandleUrlElement; finally resets it even when a handler throws, so
			// later top-level Url elements still set the main links.
			insideAdditionalDownloads = true;
			try {
				// Only direct Url children are read; other children of AdditionalDownloads are
				// ignored.
				XmlNodeList nodes = element.SelectNodes ("./Url");
				if (nodes == null || nodes.Count == 0)
					return;

				foreach (XmlNode node in nodes) {
					var e = node as XmlElement;
					if (e == null)
						continue;

					InvokeElementHandler (e);
				}
			} finally {
				insideAdditionalDownloads = false;
			}
		}

		void HandleFileElement (XmlElement element)
		{
			File = element.InnerText.Trim ();
		}

		void HandleNameElement (XmlElement element)
		{
			Name = element.InnerText.Trim ();
			// A blank Name becomes "Unnamed"; an entry with no Name element at all keeps Name
			// null.
			if (String.IsNullOrEmpty (Name))
				Name = "Unnamed";
		}

		#region Properties
		public UInt32 ManifestIndex { get; private set; }
		public XmlElement UpdateElement { get; private set; }
		public string           Name { get; private set; }
		public string        Version { get; private set; }
		public string     VersionTag { get; private set; }
		public string    GenericName { get; private set; }
		/// <summary>
		/// The only publicly settable property; FileExtension and IsExternal cache results derived
		/// from it on first read.
		/// </summary>
		public string           File { get; set; }
		public string            Url { get; private set; }
		public string          Url32Bit { get; private set; }
		public string          Url64Bit { get; private set; }
		public List <AdditionalUrl> AdditionalUrls { get; private set; }
		public bool      IsSelectable { get; private set; }
		public bool       IsLongRunning { get; private set; }
		public bool           IsXamarin { get; private set; }
		public IList <string>  DependsOn { get; private set; }
		public bool     NeedsAdminRights { get; private set; }

		public Guid      MsiUpgradeCode { get; private set; }
		public string     MsiProductName { get; private set; }
		public List <AvdInfo> AVDs { get; private set; }
		public NdkInfo NDK { get; private set; }
		public AndroidSystemImageOptions SystemImageOptions { get; private set; }
		public IList <UpdateSelectionOption> SelectionOptions { get; private set; }
		public IList <string> DisablesSoftwareItems { get; private set; }

		public IList <XmlNode> ManualInstructionsRoot { get; private set; }

		public bool IsAppleJava { get; private set; }
		public string UpdateVersion { get; private set; }
		public string Note { get; private set; }

		/// <summary>
		/// True only for a remote-only item, meaning no local File and a non-empty Url; the
		/// constructor already clears Url when File is set.
		/// </summary>
		public bool NeedsDownload {
			get {
				return String.IsNullOrEmpty (File) && !String.IsNullOrEmpty (Url);
			}
		}

		public Dictionary <string, object> ExtraElements
		{
			get
			{
				// Null until an unknown element is seen; check HasExtraElements first.
				return extraElements;
			}
		}

		public bool HasExtraElements
		{
			get
			{
				return
					extraElements != null && extraElements.Count > 0;
			}
		}

		public VersionMatcher IncompatibleVersions { get; private set; }

		#region MS Xcode
		public bool RequiresXcode { get; private set; }
		public string RequiredXcodeVersion { get; private set; }
		#endregion

		#region Internal properties
		public string FileExtension
		{
			get
			{
				// Path.GetExtension keeps the dot, e.g. "setup.msi" gives ".msi"; a file without
				// an extension leaves the cache null, so the lookup repeats on each read.
				if (extension == null && !String.IsNullOrEmpty (File)) {
					extension = Path.GetExtension (File);
					if (String.IsNullOrEmpty (extension))
						extension = null;
				}

				return extension;
			}
		}

		public bool IsExternal
		{
			get
			{
				if (!external.HasValue) {
					string ext = FileExtension;

					// With no file extension, the text after the last dot of Url is used:
					// "pkg.zip" gives ".zip" and counts as internal, while ".dmg" or a Url without
					// a dot counts as external.
					if (String.IsNullOrEmpty (ext) && !String.IsNullOrEmpty (Url)) {
						int lastDot = Url.LastIndexOf ('.');
						if (lastDot >= 0) {
							ext = Url.Substring (lastDot);
						}
					}

					if (String.IsNullOrEmpty (ext)) {
						external = true;
					} else {
						bool handledInternally;

						if (internallyHandledExtensions.TryGetValue (ext, out handledInternally)) {
							external = !handledInternally;
						} else
							external = true;
					}
				}
				// Computed once and cached in external for the lifetime of the object.
				return external.Value;
			}
		}
		#endregion
		#endregion

		#region DynamicObject Methods
		public override bool TryGetMember (GetMemberBinder binder, out object result)
		{
			if (binder == null)
				throw new ArgumentNullException ("binder");

			result = null;
			// Always reports success, so reading any member name on a dynamic reference yields the
			// stored text or null instead of a binder error; names match case-insensitively.
			if (extraElements == null || extraElements.Count == 0)
				return true;

			if (!extraElements.TryGetValue (binder.Name, out result))
				result = null;
			
			return true;
		}
		#endregion
	}
}
