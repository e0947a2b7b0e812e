/*
 * Marks a descriptor class with the element name it handles in Google's catalogue, its element
 * name in the Xamarin catalogue, and the component type it produces. All three are checked when
 * the attribute is constructed.
 */
using System;

using Xamarin.Installer.Common;

namespace Xamarin.Installer.AndroidSDK
{
	[AttributeUsage (AttributeTargets.Class)]
	class AndroidComponentAttribute : Attribute
	{
		public AndroidComponentAttribute (string elementName, string xamarinElementName, Type componentType)
		{
			// Names are trimmed before the check and stored trimmed. A name of only white space
			// therefore throws, and " sdk:tool " is stored as "sdk:tool".
			if (String.IsNullOrEmpty (elementName.SafeTrim ()))
				throw new ArgumentException ("Must not be null, empty or only white space", "elementName");

			if (String.IsNullOrEmpty (xamarinElementName.SafeTrim ()))
				throw new ArgumentException ("Must not be null, empty or only white space", "xamarinElementName");

			if (componentType == null)
				throw new ArgumentNullException ("componentType");

			// The component type must be AndroidComponentBase or a type derived from it.
			if (!typeof (AndroidComponentBase).IsAssignableFrom (componentType))
				throw new ArgumentException ("type must derive from AndroidComponentBase", "componentType");

			ElementName = elementName.SafeTrim ();
			XamarinElementName = xamarinElementName.SafeTrim ();
			ComponentType = componentType;
		}

		public string ElementName { get; set; }
		public string XamarinElementName { get; set; }
		public Type ComponentType { get; set; }
		/// <summary>
		/// Set as a named argument on the source and license descriptors.
		/// </summary>
		public bool Ignore { get; set; }
	}
}
