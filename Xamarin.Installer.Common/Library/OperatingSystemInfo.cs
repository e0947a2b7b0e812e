/*
 * What the installer knows about the running operating system: its name, version, a full
 * version string for logs, a flavor and whether it is 64-bit. A platform subclass fills it in.
 */
using System;

namespace Xamarin.Installer.Common
{
	public abstract class OperatingSystemInfo
	{
		public string Name { get; protected set; }
		public Version Version { get; protected set; }
		public string FullVersionString { get; protected set; }
		public string Flavor { get; protected set; }
		public bool Is64Bit { get; protected set; }

		public override string ToString ()
		{
			string bits = Is64Bit ? "64-bit" : "32-bit";
			if (!String.IsNullOrEmpty (FullVersionString))
				return String.Format ("{0}; {1}", FullVersionString, bits);
			return String.Format ("{0} {1}; {2}", Name, Version, bits);
		}
	}
}
