/*
 * One unit of work for the download service: a list of URLs with a priority and a client name,
 * plus the outcome recorded once the service has finished with it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Xamarin.Web.Installer
{
	
	public class DownloadServiceWorkItem
	{
		public List<DownloadItemUrl> Urls { get; set; }
		public uint Priority { get; set; }
		public string ClientName { get; set; }
		public bool DownloadFinished { get; set; }
		public bool DownloadSuccessful { get; private set; }
		public Exception DownloadException { get; private set; }

		public Dictionary <string, string> DownloadedFilePaths { get; private set; }

		public bool IsInProgress { get; set; }

		public event EventHandler <DownloadServiceWorkItemCompletedEventArgs> Completed;

		/// <summary>
		/// Records the outcome, clears IsInProgress and raises Completed on the calling thread,
		/// which for the download service is its download thread. If a handler throws, the
		/// exception leaves Done. DownloadedFilePaths keeps the dictionary as passed, keyed by URL
		/// when it comes from the service.
		/// </summary>
		public void Done (bool success, Dictionary <string, string> downloadedFilePaths, Exception exception)
		{
			IsInProgress       = false;
			DownloadFinished   = true;
			DownloadSuccessful = success;
			DownloadException  = exception;
			DownloadedFilePaths = downloadedFilePaths;

			if (Completed != null) 
				Completed (this, new DownloadServiceWorkItemCompletedEventArgs { Item = this });
		}
	}
	
	public class DownloadServiceWorkItemCompletedEventArgs : EventArgs
	{
		public DownloadServiceWorkItem Item { get; internal set; }
	}
}
