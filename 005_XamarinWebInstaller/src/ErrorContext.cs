/*
 * Plain holder for one reported error: summary and detail text, the exception, its location, the
 * ticks when it was added, a page to return to and whether the application should end.
 */
using System;

namespace Xamarin.Web.Installer
{
	public sealed class ErrorContext
	{
		public object           ReturnToPage      { get; set; }
		public string           ErrorSummary      { get; set; }
		public string           ErrorDetail       { get; set; }
		public Exception        Exception         { get; set; }
		public long             TicksWhenAdded    { get; set; }
		public ErrorLocation    Location          { get; set; }
		public bool             TerminateApplication { get; set; }
	}
}
