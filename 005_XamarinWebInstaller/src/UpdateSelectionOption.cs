/*
 * Holds one selectable sub-option of a manifest entry, with a required, trimmed id and name. It
 * resolves the option's product icon through the shared image provider, falling back to a
 * placeholder image when that fails.
 */
using System;

using Xamarin.Installer.Common;

namespace Xamarin.Web.Installer
{
	public class UpdateSelectionOption
	{
		public UpdateSelectionOption (string id, string name)
		{
			Id = EnsureNonEmpty ("id", id);
			Name = EnsureNonEmpty ("name", name);
		}

		public string Id { get; private set; }
		public string Name { get; private set; }
		public string IconBaseName { get; set; }
		public bool Selected { get; set; }
		public bool AlreadyInstalled { get; set; }

		protected string ProductIconName { get { return IconBaseName + "_product"; } }
		public IImageResource ProductIcon
		{
			get
			{
				// The icon is loaded on every read, not cached; a null resource or one without an
				// image object falls back to "missingimage_product".
				IImageResource res = Utilities.ImageResourceProvider.Load (ProductIconName);
				if (res == null || res.ImageObject == null)
					res = Utilities.ImageResourceProvider.Load ("missingimage_product");
				return res;
			}
		}

		string EnsureNonEmpty (string name, string value)
		{
			// Throws ArgumentNullException with the parameter name when the value is empty after
			// SafeTrim, so whitespace-only values are rejected too.
			value = value.SafeTrim ();
			if (String.IsNullOrEmpty (value))
				throw new ArgumentNullException (name);

			return value;
		}
	}
}
