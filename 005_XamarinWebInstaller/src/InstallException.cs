/*
 * Exception for failed installs, carrying a settable flag that marks a user cancellation.
 */
using System;

namespace Xamarin.Web.Installer
{
	[Serializable]
	public class InstallException : Exception
	{
		public InstallException(string msg) : base (msg)
		{
		}

		public InstallException (string msg, Exception innerException) : base (msg, innerException)
		{
		}
		
		public bool UserCanceledOperation { get; set; }
	}
}
