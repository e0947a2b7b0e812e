/*
 * Turns each software item's instruction markup into one XHTML page and writes it to a TextWriter.
 * Render builds the page skeleton with StartDocument, picks one instruction root per item in the
 * current UI language, and walks it with RenderItemRecursively. That walk hands each known tag to
 * its handler in tagHandlers, and the handlers call back into the walk for their children. While a
 * List or Repeat tag is being rendered, handlers share the inList, inRepeat and repeatItem fields.
 * Every link URL the page emits is recorded in knownUrls so that IsKnownUrl can recognise it
 * later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Threading;
using System.Globalization;

using Xamarin.Installer.Common;
using Xamarin.Web.Installer.Installer;

namespace Xamarin.Web.Installer
{
	public class InstallationDocsRenderer
	{
		/// <summary>
		/// Stylesheet used only when InstallationState supplies no non-blank ManualInstructionsCSS;
		/// its class names match the ones the tag handlers set.
		/// </summary>
		const string DefaultCSS = @"
body {
  font-size: 10pt;
  font-family: sans-serif;
  color: black;
}

.monospace {
  font-family: monospace;
}

.executableName, .fsLocation {
  font-family: monospace;
  font-weight: bold;
}

.shellCode {
  display: block;
  font-family: monospace;
  margin-left: 5em;
  margin-right: 5em;
  margin-top: 1em;
  margin-bottom: 1em;
  padding: 0.5em;
  border: darkgray 1px dotted;
}

.note {
  display: block;
  font-size: 11pt;
  background-color: lightgray;
  color: darkred;
  padding: 10px;
  border: gray 1px solid;
  margin-left: 5em;
  margin-right: 5em;
  margin-top: 1em;
  margin-bottom: 1em;
}

.item {
  margin-top: 1em;
  border-top: darkgray 1px solid
}

.itemTitle {
  background-color: #eeeeee;
  font-size: 12pt;
  font-weight: bold;
  margin-bottom: 0.5em;
}
";
		/// <summary>
		/// Schemes a variable-based Link may point to; the check ignores case, so "HTTPS" passes
		/// too.
		/// </summary>
		static readonly HashSet<string> allowedUrlSchemes = new HashSet <string> (StringComparer.OrdinalIgnoreCase) {
			"http",
			"https",
			"ftp"
		};

		/// <summary>
		/// String forms of every URL produced by RememberUrl, compared ignoring case; created on
		/// first use, so it stays null until a link URL is built.
		/// </summary>
		HashSet<string> knownUrls;
		/// <summary>
		/// Maps instruction tag names, matched ignoring case, to their handlers; an element whose
		/// name is not here is treated as a document variable name.
		/// </summary>
		Dictionary <string, Action <ISoftwareItem, XmlDocument, XmlElement, XmlElement>> tagHandlers;
		/// <summary>
		/// Set only while a List element's children render, so ListItem is ignored outside a list.
		/// </summary>
		bool inList;
		bool inRepeat;
		/// <summary>
		/// The current value of an active Repeat; RepeatItem inserts it.
		/// </summary>
		string repeatItem;

		public InstallationDocsRenderer ()
		{
			tagHandlers = new Dictionary <string, Action <ISoftwareItem, XmlDocument, XmlElement, XmlElement>> (StringComparer.OrdinalIgnoreCase) {
				{ "Shell", HandleShellTag },
				{ "Link", HandleLinkTag },
				{ "Pre", HandlePreTag },
				{ "Bold", HandleBoldTag },
				{ "Italic", HandleItalicTag },
				{ "Note", HandleNoteTag },
				{ "Optional", HandleOptionalTag },
				{ "List", HandleListTag },
				{ "ListItem", HandleListItemTag },
				{ "Repeat", HandleRepeatTag },
				{ "RepeatItem", HandleRepeatItemTag },
				{ "Monospace", HandleMonospaceTag },
				{ "Para", HandleParaTag },
				{ "LineBreak", HandleLineBreakTag }
			};
		}

		public bool IsKnownUrl (string url)
		{
			// False for null or empty input and before any URL has been recorded.
			return !String.IsNullOrEmpty (url) && knownUrls != null && knownUrls.Contains (url);
		}

		/// <summary>
		/// Returns false and writes nothing when no item produced content; otherwise it saves the
		/// whole page through an XmlWriter and returns true.
		/// </summary>
		public bool Render (List <ISoftwareItem> items, TextWriter outputWriter, Encoding enc = null)
		{
			if (items == null)
				throw new ArgumentNullException ("items");

			if (outputWriter == null)
				throw new ArgumentNullException ("outputWriter");

			if (enc == null)
				enc = Encoding.UTF8;
			
			var doc = new XmlDocument ();
			XmlElement parent = StartDocument (doc, enc);
			bool renderedSomething = false;
			// Null entries are skipped, and the |= keeps rendering every item even after one has
			// succeeded.
			foreach (ISoftwareItem item in items) {
				if (item == null)
					continue;
				renderedSomething |= RenderItem (doc, parent, item, GetLocalizedInstructionsRoot (item));
			}

			if (!renderedSomething)
				return false;
			
			// Tab indentation, "\n" line ends and an XML declaration carrying the chosen encoding,
			// which defaults to UTF-8.
			var ws = new XmlWriterSettings ();
			ws.Encoding = enc;
			ws.Indent = true;
			ws.IndentChars = "\t";
			ws.NamespaceHandling = NamespaceHandling.OmitDuplicates;
			ws.NewLineChars = "\n";
			ws.NewLineOnAttributes = false;
			ws.OmitXmlDeclaration = false;
			using (XmlWriter w = XmlWriter.Create (outputWriter, ws))
				doc.Save (w);
			return true;
		}

		/// <summary>
		/// Picks which of an item's instruction roots to render; returns null when there are none,
		/// so RenderItem skips the item.
		/// </summary>
		XmlNode GetLocalizedInstructionsRoot (ISoftwareItem item)
		{
			Log.Debug (String.Format ("Trying to get localized manual instructions for '{0}'", item.Name));
			int nodeCount = item.ManualInstructionsRoot == null ? 0 : item.ManualInstructionsRoot.Count;
			if (nodeCount <= 0) {
				Log.Debug ("  no instruction nodes");
				return null;
			}

			if (nodeCount == 1) {
				Log.Debug ("  just one node");
				return item.ManualInstructionsRoot [0];
			}

			// Preference order is the full culture name, then its two-letter language; for "pt-BR"
			// it tries "pt-BR" before "pt", and if neither matches it falls back to index 0.
			CultureInfo uiCulture = Thread.CurrentThread.CurrentUICulture;
			string cultureName = uiCulture.Name;
			string languageName = uiCulture.TwoLetterISOLanguageName;
			XmlNode node = null;
			Log.Debug (String.Format ("  will attempt to find node for language, in order of preference: {0}, {1}", cultureName, languageName));
			
			node = item.ManualInstructionsRoot.FirstOrDefault (r => IsRequiredLanguage (r, cultureName));
			if (node != null) {
				Log.Debug (String.Format ("  found a match for {0}", cultureName));
				return node;
			}

			node = item.ManualInstructionsRoot.FirstOrDefault (r => IsRequiredLanguage (r, languageName));
			if (node != null) {
				Log.Debug (String.Format ("  found a match for {0}", languageName));
				return node;
			}

			node = item.ManualInstructionsRoot.FirstOrDefault (r => IsRequiredLanguage (r, String.Empty));
			if (node != null) {
				Log.Debug ("  found a default item (no language specified)");
				return node;
			}

			Log.Debug ("  returning the first item in the list");
			return item.ManualInstructionsRoot [0];
		}

		bool IsRequiredLanguage (XmlNode node, string languageName)
		{
			// Non-element nodes never match, so only elements with a lang attribute can be chosen
			// by language.
			var elem = node as XmlElement;
			if (elem == null)
				return false;

			// GetAttribute yields an empty string for a missing attribute, so with an empty
			// culture name the first lookup matches elements that have no lang attribute.
			string elemLang = elem.GetAttribute ("lang")?.Trim ();
			return String.Compare (elemLang, languageName, StringComparison.OrdinalIgnoreCase) == 0;
		}

		/// <summary>
		/// Adds one titled div per item, but only when rendering its instructions produced at least
		/// one node.
		/// </summary>
		bool RenderItem (XmlDocument doc, XmlElement parent, ISoftwareItem item, XmlNode itemDocRoot)
		{
			if (itemDocRoot == null || !itemDocRoot.HasChildNodes)
				return false;
			
			var itemElement = doc.CreateElement ("div");
			itemElement.SetAttribute ("class", "item");
			// The body is rendered before the title is made so that an item whose content renders
			// to nothing leaves no empty titled block behind.
			RenderItemRecursively (item, doc, itemElement, itemDocRoot);
			if (!itemElement.HasChildNodes)
				return false;
			
			XmlElement name = doc.CreateElement ("div");
			name.SetAttribute ("class", "itemTitle");
			name.AppendChild (doc.CreateTextNode (item.Name));
			// The title goes in front of the rendered content, making it the div's first child.
			itemElement.InsertBefore (name, itemElement.FirstChild);
			
			parent.AppendChild (itemElement);
			return true;
		}

		/// <summary>
		/// Copies text and whitespace into the page and sends each element to its tag handler;
		/// comments, CDATA and other node types are dropped.
		/// </summary>
		void RenderItemRecursively (ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlNode root)
		{
			XmlNode node;
			foreach (XmlNode n in root.ChildNodes) {
				switch (n.NodeType) {
				case XmlNodeType.Text:
				case XmlNodeType.Whitespace:
				case XmlNodeType.SignificantWhitespace:
					// The source nodes belong to another document, so they must be imported before
					// they can be appended here.
					node = doc.ImportNode (n, true);
					parent.AppendChild (node);
					break;
				
				case XmlNodeType.EntityReference:
					// Entity references are walked like containers, so their expanded children are
					// rendered in place.
					RenderItemRecursively (item, doc, parent, n);
					break;
				
				case XmlNodeType.Element:
					Action <ISoftwareItem, XmlDocument, XmlElement, XmlElement> handler;
					if (tagHandlers.TryGetValue (n.Name, out handler) && handler != null) {
						handler (item, doc, parent, n as XmlElement);
						continue;
					}
					
					// An unknown element is read as a variable name, e.g. an element named
					// InstallDir is replaced by that variable's text, and it renders nothing when
					// the variable is empty.
					string text = item.GetDocVariableValue (n.Name);
					if (String.IsNullOrEmpty (text))
						break;

					parent.AppendChild (doc.CreateTextNode (text));
					break;
				}
			}
		}

		void HandleListTag (ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			bool outerInList = inList;
			inList = true;
			try {
				// Only "ul" or "ol", matched with case, pick the list type; anything else,
				// including a missing attribute, gives "ul".
				string listType = self.GetAttribute ("type")?.SafeTrim ();
				string tagName;

				if (String.Compare ("ul", listType, StringComparison.Ordinal) == 0)
					tagName = "ul";
				else if (String.Compare ("ol", listType, StringComparison.Ordinal) == 0)
					tagName = "ol";
				else
					tagName = "ul";

				XmlElement elem = doc.CreateElement (tagName); 
				RenderItemRecursively (item, doc, elem, self);
				parent.AppendChild (elem);
			} finally {
				inList = outerInList;
			}
		}

		void HandleListItemTag (ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			if (!inList)
				return;
			RenderSimpleTag ("li", item, doc, parent, self);
		}

		/// <summary>
		/// Renders the Repeat element's children once per value in the named variable. With format
		/// "csl" and the value "a, b,,c", the split and trim give a, b and c, so the children
		/// render three times. Inside each pass RepeatItem inserts the current value.
		/// </summary>
		void HandleRepeatTag (ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			inRepeat = true;
			repeatItem = null;
			try {
				string format = self.GetAttribute ("format")?.SafeTrim ();
				if (String.IsNullOrEmpty (format))
					throw SyntaxError ("Repeat", "The 'format' attribute is required");

				string varName = self.GetAttribute ("for")?.SafeTrim ();
				if (String.IsNullOrEmpty (varName))
					throw SyntaxError ("Repeat", "The 'for' attribute is required");

				string varValue = item.GetDocVariableValue (varName);
				if (String.IsNullOrEmpty (varValue))
					return;

				List <string> repeatItems = new List <string> ();
				if (String.Compare ("csl", format, StringComparison.OrdinalIgnoreCase) == 0) {
					string[] items = varValue.Split (',');
					foreach (string part in items) {
						string trimmedPart = part.SafeTrim ();
						if (String.IsNullOrEmpty (trimmedPart))
							continue;
						repeatItems.Add (trimmedPart);
					}
				} else {
					// An unsupported format is only reported when the variable has a value,
					// because an empty value returns earlier.
					throw SyntaxError ("Repeat", "Unsupported format '{0}'", format);
				}

				if (repeatItems.Count == 0)
					return;

				foreach (string value in repeatItems) {
					repeatItem = value;
					RenderItemRecursively (item, doc, parent, self);
				}
			} finally {
				inRepeat = false;
				repeatItem = null;
			}
		}

		void HandleRepeatItemTag (ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			if (!inRepeat || String.IsNullOrEmpty (repeatItem))
				return;

			parent.AppendChild (doc.CreateTextNode (repeatItem));
		}

		/// <summary>
		/// A missing or blank if attribute always includes the children; otherwise the item decides
		/// whether the named condition is set.
		/// </summary>
		void HandleOptionalTag (ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			string ifExpression = self.GetAttribute ("if")?.SafeTrim ();
			bool include;

			if (String.IsNullOrEmpty (ifExpression))
				include = true;
			else
				include = item.IsDocConditionSet (ifExpression);

			if (!include)
				return;
			
			RenderItemRecursively (item, doc, parent, self);
		}

		void HandleLineBreakTag (ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			parent.AppendChild (doc.CreateElement ("br"));
		}

		void HandleParaTag (ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			RenderSimpleTag ("p", item, doc, parent, self);
		}

		void HandleMonospaceTag (ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			XmlElement elem = RenderSimpleTag ("span", item, doc, parent, self);
			elem.SetAttribute ("class", "monospace");
		}

		void HandleShellTag (ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			XmlElement elem = RenderSimpleTag ("span", item, doc, parent, self);
			elem.SetAttribute ("class", "shellCode");
		}

		void HandlePreTag (ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			RenderSimpleTag ("pre", item, doc, parent, self);
		}

		void HandleBoldTag (ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			RenderSimpleTag ("strong", item, doc, parent, self);
		}

		void HandleItalicTag (ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			RenderSimpleTag ("em", item, doc, parent, self);
		}

		void HandleNoteTag (ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			XmlElement elem = RenderSimpleTag ("span", item, doc, parent, self);
			elem.SetAttribute ("class", "note");
		}

		/// <summary>
		/// Creates tagName, renders self's children into it and appends it to parent; the element
		/// is returned so callers can add a class.
		/// </summary>
		XmlElement RenderSimpleTag (string tagName, ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			XmlElement elem = doc.CreateElement (tagName);
			RenderItemRecursively (item, doc, elem, self);
			parent.AppendChild (elem);
			return elem;
		}

		/// <summary>
		/// handler defaults to "variable". An unrecognised handler, or a variable link whose value
		/// is empty, still produces an anchor with href "#". When exec or file return null they
		/// have already written a plain-text placeholder, so no anchor is made.
		/// </summary>
		void HandleLinkTag (ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			string handler = self.GetAttribute ("handler")?.SafeTrim ();
			if (String.IsNullOrEmpty (handler))
				handler = "variable";

			string target = self.GetAttribute ("target")?.SafeTrim ();
			Uri url = null;

			if (String.Compare ("variable", handler, StringComparison.Ordinal) == 0) {
				url = GetLinkUrlForVariable (target, item, doc, parent, self);
			} else if (String.Compare ("exec", handler, StringComparison.Ordinal) == 0) {
				url = GetLinkUrlForExec (target, item, doc, parent, self);
				if (url == null)
					return;
			} else if (String.Compare ("file", handler, StringComparison.Ordinal) == 0) {
				url = GetLinkUrlForFile (target, item, doc, parent, self);
				if (url == null)
					return;
			}
			if (url == null)
				url = new Uri ("#", UriKind.Relative);

			XmlElement link = doc.CreateElement ("a");
			link.SetAttribute ("href", url.ToString ());
			RenderItemRecursively (item, doc, link, self);
			parent.AppendChild (link);
		}

		/// <summary>
		/// Builds a fileopen: URL for the path held in the variable named by target. Without a
		/// value, it writes "Navigate in file manager to:" plus the variable name instead.
		/// </summary>
		Uri GetLinkUrlForFile (string target, ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			if (String.IsNullOrEmpty (target))
				throw SyntaxError ("Link", "Filesystem location must be specified in the 'target' attribute");
			
			string fsPath = item.GetDocVariableValue (target).SafeTrim ();
			if (String.IsNullOrEmpty (fsPath)) {
				XmlElement elem = doc.CreateElement ("span");
				elem.SetAttribute ("class", "fsLocation");
				elem.AppendChild (doc.CreateTextNode ("Navigate in file manager to: " + target));
				parent.AppendChild (elem);
				return null;
			}


			var builder = new UriBuilder ();
			builder.Scheme = "fileopen";
			builder.Host = String.Empty;
			builder.Path = fsPath;

			bool isDir;
			if (!self.GetAttributeValue ("isDir", out isDir))
				isDir = true;

			bool isFile;
			if (!self.GetAttributeValue ("isFile", out isFile))
				isFile = false;

			// Exactly one flag survives. With both attributes missing isDir wins; isFile="true"
			// alone also ends as a directory because isDir defaults to true. Only isDir="false"
			// with isFile="true" gives the "file=1" query.
			if ((isDir && isFile) || (!isDir && !isFile)) {
				isDir = true;
				isFile = false;
			}
			
			if (isFile)
				builder.Query = "file=1";

			if (isDir)
				builder.Query = "dir=1";

			return RememberUrl (builder.Uri);
		}

		Uri GetLinkUrlForExec (string target, ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			if (String.IsNullOrEmpty (target))
				throw SyntaxError ("Link", "Executable ID must be specified in the 'target' attribute");
			
			DocExecutable exec = item.GetDocExecutable (target);
			if (exec == null || String.IsNullOrEmpty (exec.Path)) {
				XmlElement elem = doc.CreateElement ("span");
				elem.SetAttribute ("class", "executableName");
				elem.AppendChild (doc.CreateTextNode ("Run application: " + target));
				parent.AppendChild (elem);
				return null;
			}

			var builder = new UriBuilder ();
			builder.Scheme = "run";
			builder.Host = "localhost";
			builder.Path = exec.Path;
			// Arguments are trimmed and blanks dropped before encoding, so ["-v", " ", "x"]
			// becomes two query parts joined by "&".
			if (exec.Arguments != null && exec.Arguments.Count > 0) {
				var args = new List <string> ();
				foreach (string a in exec.Arguments) {
					string arg = a.SafeTrim ();
					if (String.IsNullOrEmpty (arg))
						continue;
					arg = arg.UrlEncode ();
					args.Add (arg);
				}
				builder.Query = String.Join ("&", args);
			}

			return RememberUrl (builder.Uri);
		}

		/// <summary>
		/// Returns null when the variable is empty. Otherwise the value must parse as a URL with an
		/// allowed scheme, or a syntax error is thrown.
		/// </summary>
		Uri GetLinkUrlForVariable (string target, ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			if (String.IsNullOrEmpty (target))
				throw SyntaxError ("Link", "Variable name must be specified in the 'target' attribute");
				
			string urlValue = item.GetDocVariableValue (target).SafeTrim ();
			if (!String.IsNullOrEmpty (urlValue)) {
				UriBuilder ub;
				try {
					ub = new UriBuilder (urlValue);
				} catch (UriFormatException ex) {
					throw SyntaxError ("Link", "Invalid URL '{0}' in the 'target' attribute. {1}", urlValue, ex.Message);
				}
				if (!allowedUrlSchemes.Contains (ub.Scheme))
					throw SyntaxError ("Link", "URL scheme '{0}' is not allowed.", ub.Scheme);
				// Fragment, query and password are cleared before the URL is recorded and emitted.
				ub.Fragment = String.Empty;
				ub.Query = String.Empty;
				ub.Password = String.Empty;
				return RememberUrl (ub.Uri);
			}
			return null;
		}

		/// <summary>
		/// Returns rather than throws, so callers write "throw SyntaxError (...)". Message
		/// formatting happens only when args are given, so braces in a message without args are
		/// kept as written.
		/// </summary>
		Exception SyntaxError (string tagName, string format, params object[] args)
		{
			if (String.IsNullOrEmpty (tagName))
				throw new ArgumentNullException ("tagName");

			var sb = new StringBuilder ();
			sb.AppendFormat ("Syntax error while parsing tag '{0}'", tagName);
			if (!String.IsNullOrEmpty (format)) {
				sb.Append (". ");
				if (args == null || args.Length == 0)
					sb.Append (format);
				else
					sb.AppendFormat (format, args);
			}
			return new InvalidOperationException (sb.ToString ());
		}

		/// <summary>
		/// Builds the declaration, doctype, head with title and stylesheet, and an empty body;
		/// returns the body as the parent for the item divs.
		/// </summary>
		XmlElement StartDocument (XmlDocument doc, Encoding enc)
		{
			// With no resolver, the external XHTML DTD named in the doctype is never fetched.
			doc.XmlResolver = null;
			doc.AppendChild (doc.CreateXmlDeclaration ("1.0", enc.WebName, String.Empty));
			doc.AppendChild (doc.CreateDocumentType ("html", "-//W3C//DTD XHTML 1.0 Strict//EN", "http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd", null));

			XmlElement root = doc.CreateElement ("html");
			doc.AppendChild (root);

			XmlElement head = doc.CreateElement ("head");
			root.RemoveAllAttributes ();
			root.SetAttribute ("lang", "en");
			root.AppendChild (head);

			XmlElement elem = doc.CreateElement ("title");
			elem.AppendChild (doc.CreateTextNode ("Xamarin Manual Installation Instructions"));
			head.AppendChild (elem);

			string css = InstallationState.Instance.ManualInstructionsCSS?.SafeTrim ();
			if (String.IsNullOrEmpty (css))
				css = DefaultCSS;

			elem = doc.CreateElement ("style");
			elem.SetAttribute ("type", "text/css");
			elem.AppendChild (doc.CreateTextNode (css));
			head.AppendChild (elem);
			
			XmlElement parent = doc.CreateElement ("body");
			parent.RemoveAllAttributes ();
			root.AppendChild (parent);

			// The intro's children are imported into a div at the top of the body, ahead of every
			// item.
			XmlNode intro = InstallationState.Instance.ManualInstructionsIntro;
			if (intro != null && intro.HasChildNodes) {
				elem = doc.CreateElement ("div");
				elem.SetAttribute ("class", "intro");
				foreach (XmlNode n in intro.ChildNodes) {
					elem.AppendChild (doc.ImportNode (n, true));
				}
				parent.AppendChild (elem);
			}

			return parent;
		}

		/// <summary>
		/// Stores the URL's string form and returns the same Uri so it can be used inline; null
		/// passes through unrecorded.
		/// </summary>
		Uri RememberUrl (Uri url)
		{
			if (url == null)
				return null;

			if (knownUrls == null)
				knownUrls = new HashSet <string> (StringComparer.OrdinalIgnoreCase);

			string urlString = url.ToString ();
			if (!knownUrls.Contains (urlString))
				knownUrls.Add (urlString);

			return url;
		}
	}
}
