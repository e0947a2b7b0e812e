/*
 * One component line of an installation report: the component's name, its version and whether it
 * was already present. The short property names are the report's field names.
 */
namespace Xamarin.Web.Installer.Reporting.Models
{
	public class ReportItem
	{
		public string CName { get; set; }
		public string CVer { get; set; }
		public string CPre { get; set; }
	}
}
