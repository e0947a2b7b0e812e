/*
 * Facts about the user and the machine that the installer records: the per-user application
 * data folder and a machine identifier that stays the same from run to run.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Xamarin.Installer.Common
{
	public static partial class Helpers
	{
		static readonly string[] machineIdFiles = {
			"/etc/machine-id",
			"/var/lib/dbus/machine-id"
		};

		public static string UserApplicationDataPath {
			get { return Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create); }
		}

		/// <summary>
		/// Derived from the operating system's machine id when it has one; otherwise a random id
		/// is made once and kept in the user's application data folder.
		/// </summary>
		public static Guid GetMachineID ()
		{
			foreach (string path in machineIdFiles) {
				try {
					string id = File.Exists (path) ? File.ReadAllText (path).Trim () : null;
					if (!String.IsNullOrEmpty (id))
						return GuidFromText (id);
				} catch (Exception) {
				}
			}

			string stored = Path.Combine (UserApplicationDataPath, "XamarinInstaller", "machine-id");
			try {
				if (File.Exists (stored) && Guid.TryParse (File.ReadAllText (stored).Trim (), out Guid known))
					return known;

				Guid fresh = Guid.NewGuid ();
				Directory.CreateDirectory (Path.GetDirectoryName (stored));
				File.WriteAllText (stored, fresh.ToString ("D"));
				return fresh;
			} catch (Exception ex) {
				Logger.Exception ("Failed to keep the machine id in '{0}'", ex, stored);
				return Guid.NewGuid ();
			}
		}

		/// <summary>
		/// The same text always gives the same id; the raw machine id itself is not revealed.
		/// </summary>
		static Guid GuidFromText (string text)
		{
			byte[] hash = SHA256.HashData (Encoding.UTF8.GetBytes (text));
			var bytes = new byte[16];
			Array.Copy (hash, bytes, 16);
			return new Guid (bytes);
		}
	}
}
