/*
 * What the offline installer builder and its window share: one downloadable component of the
 * manifest, the window's modes and the window as the builder drives it.
 */
using System;
using System.Collections.Generic;

namespace OfflineDownloader
{
	public class OfflineBuilderComponent
	{
		public string Name { get; set; }
		public string Url { get; set; }
		public ulong Size { get; set; }
		public string TargetFileName { get; set; }
		public bool Done { get; set; }
	}

	/// <summary>
	/// The builder names the modes after its own stages: downloading the components, building the
	/// image (Common) and the final state with only Close left (Final).
	/// </summary>
	public enum OfflineBuilderUIMode
	{
		Initial,
		Downloading,
		Creating,
		Error,
		Download = Downloading,
		Common = Creating,
		Final = Error
	}

	public interface IOfflineBuilderWindow
	{
		event EventHandler Start;
		event EventHandler Cancel;
		string DefaultOutputPath { get; set; }
		string OutputPath { get; set; }
		List<OfflineBuilderComponent> Components { get; set; }
		void SetDownloadProgress (long currentBytes, long totalBytes, double currentPercent, double totalPercent, decimal speed, string speedUnit, TimeSpan remainingTime);
		void SetProgressMessage (string format, params object[] args);
		void SetUIMode (OfflineBuilderUIMode mode);
		void ShowError (string title, string format, params object[] args);
		void DownloadStarting (OfflineBuilderComponent component);
		void DownloadDone (OfflineBuilderComponent component);
		void BackendReady (ulong totalDownloadSize);
		void FlashWindow ();
	}
}
