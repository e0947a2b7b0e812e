/*
 * Provides one shared ErrorService, created on first use under a lock, whose Post wraps a summary,
 * detail, location, exception and current local time in an ErrorContext and raises ErrorPosted
 * with it. Exceptions from handlers are logged rather than rethrown.
 */
using System;

namespace Xamarin.Web.Installer
{
	public class ErrorService
	{
		static ErrorService instance;
		static object instanceCreationLock = new object ();

		ErrorService ()
		{
		}

		public static ErrorService Instance {
			get {
				if (instance == null) {
					lock (instanceCreationLock) {
						// Rechecking inside the lock stops two threads that both passed the outer
						// check from each creating an instance.
						if (instance == null) {
							instance = new ErrorService ();
						}
					}
				}
				return instance;
			}
		}

		public event EventHandler <ErrorServiceErrorPostedEventArgs> ErrorPosted;

		public void Post (string summary, ErrorLocation location = ErrorLocation.Other, Exception ex = null,
		                  string detail = null)
		{
			// With no subscribers, or a null or empty summary, nothing is built or raised.
			if (ErrorPosted == null || string.IsNullOrEmpty (summary)) {
				return;
			}

			var ec = new ErrorContext {
				ErrorSummary = summary,
				ErrorDetail = detail,
				Location = location,
				Exception = ex,
				TicksWhenAdded = DateTime.Now.Ticks
			};

			try {
				ErrorPosted (this, new ErrorServiceErrorPostedEventArgs {Context = ec});
			} catch (Exception exc) {
				Log.Exception ("Failure in error handler.", exc);
			}
		}
	}

	public class ErrorServiceErrorPostedEventArgs : EventArgs
	{
		public ErrorServiceErrorPostedEventArgs ()
		{
		}

		public ErrorContext Context {get; internal set;}
	}
}
