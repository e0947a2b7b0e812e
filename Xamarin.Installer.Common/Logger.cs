/*
 * The shared libraries' log. Every message goes to the host's ILogAdapter (the program sets
 * LogAdapter), and is dropped while none is set.
 */
using System;

namespace Xamarin.Installer.Common
{
	public interface ILogAdapter
	{
		void Debug (string format, params object[] args);
		void Info (string format, params object[] args);
		void Warning (string format, params object[] args);
		void Error (string format, params object[] args);
		void Exception (string format, Exception ex, params object[] args);
		void SetOperationStatus (OperationStatus status);
	}

	public enum OperationStatus
	{
		Success,
		Failed
	}

	public static partial class Logger
	{
		/// <summary>
		/// Each Logger method reads this on every call, so setting or replacing it takes effect
		/// from the next message. While it is null, every Logger method, Exception and
		/// SetOperationStatus included, does nothing and throws nothing.
		/// </summary>
		public static ILogAdapter LogAdapter { get; set; }

		public static void Debug (string format, params object[] args)
		{
			// The format and its args are handed on unformatted, so building the message text, and
			// any error from a bad format, is left to the adapter.
			LogAdapter?.Debug (format, args);
		}

		public static void Info (string format, params object[] args)
		{
			LogAdapter?.Info (format, args);
		}

		public static void Warning (string format, params object[] args)
		{
			LogAdapter?.Warning (format, args);
		}

		public static void Error (string format, params object[] args)
		{
			LogAdapter?.Error (format, args);
		}

		public static void Exception (string format, Exception ex, params object[] args)
		{
			LogAdapter?.Exception (format, ex, args);
		}

		/// <summary>
		/// Passes the outcome on to the adapter; like the messages, it is lost while no adapter is
		/// set.
		/// </summary>
		public static void SetOperationStatus (OperationStatus status)
		{
			LogAdapter?.SetOperationStatus (status);
		}
	}
}
