/*
 * Where the download service is within one work item: the item, the URL being fetched, its size,
 * whether it is being downloaded or verified, and the progress event arguments reused for it.
 */
namespace Xamarin.Web.Installer
{
	public class CurrentDownloadState
	{
		public DownloadServiceWorkItem Item { get; set; }
		public string Url { get; set; }
		public ulong CurrentDownloadSize { get; set; }
		public DownloadServiceOperationKind CurrentOperation { get; set; }
		public DownloadServiceProgressUpdateEventArgs EventArgs { get; set; }
	}
}
