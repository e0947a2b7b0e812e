/*
 * Stand-in for Xamarin.AndroidTools (outside code no registry serves): AndroidSdk, which knows the
 * Android SDK and NDK folders of this user. The known folders are the ANDROID_HOME /
 * ANDROID_SDK_ROOT and ANDROID_NDK_PATH / ANDROID_NDK_HOME environment variables plus the
 * preferred folders stored in ~/.config/xbuild/monodroid-config.xml.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Xamarin.AndroidTools
{
	/// <summary>
	/// Each read rebuilds the list: the config element's path attribute comes first, then the
	/// environment variables in order, keeping each existing directory once. Setting a preferred
	/// path adds or updates that attribute and saves the file, creating its folder.
	/// </summary>
	public static class AndroidSdk
	{
		static string ConfigPath {
			get { return Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.UserProfile), ".config", "xbuild", "monodroid-config.xml"); }
		}

		public static string[] AllAndroidSdkPaths {
			get { return KnownPaths ("android-sdk", "ANDROID_HOME", "ANDROID_SDK_ROOT"); }
		}

		public static string[] AllAndroidNdkPaths {
			get { return KnownPaths ("android-ndk", "ANDROID_NDK_PATH", "ANDROID_NDK_HOME"); }
		}

		public static void SetPreferredAndroidSdkPath (string path)
		{
			SetPreferredPath ("android-sdk", path);
		}

		public static void SetPreferredAndroidNdkPath (string path)
		{
			SetPreferredPath ("android-ndk", path);
		}

		static string[] KnownPaths (string configElement, params string[] variables)
		{
			var ret = new List<string> ();
			string preferred = ReadPreferredPath (configElement);
			if (!String.IsNullOrEmpty (preferred))
				ret.Add (preferred);
			ret.AddRange (variables.Select (Environment.GetEnvironmentVariable).Where (p => !String.IsNullOrEmpty (p)));
			return ret.Where (Directory.Exists).Distinct ().ToArray ();
		}

		static XmlDocument LoadConfig ()
		{
			var doc = new XmlDocument ();
			if (File.Exists (ConfigPath))
				doc.Load (ConfigPath);
			else
				doc.AppendChild (doc.CreateElement ("monodroid"));
			return doc;
		}

		static string ReadPreferredPath (string configElement)
		{
			try {
				var element = LoadConfig ().DocumentElement.SelectSingleNode (configElement) as XmlElement;
				return element?.GetAttribute ("path");
			} catch (XmlException) {
				return null;
			}
		}

		static void SetPreferredPath (string configElement, string path)
		{
			XmlDocument doc = LoadConfig ();
			var element = doc.DocumentElement.SelectSingleNode (configElement) as XmlElement;
			if (element == null)
				element = (XmlElement) doc.DocumentElement.AppendChild (doc.CreateElement (configElement));
			element.SetAttribute ("path", path);
			Directory.CreateDirectory (Path.GetDirectoryName (ConfigPath));
			doc.Save (ConfigPath);
		}
	}
}
