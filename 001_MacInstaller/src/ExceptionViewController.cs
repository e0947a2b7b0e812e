/*
 * View controller that loads the ExceptionView nib and fills its fields from one exception. The
 * exception is stored by the constructor, and the labels are filled in AwakeFromNib once the nib's
 * outlets are connected. ProcessUnhandledException builds one and uses its View as an alert's
 * accessory view; reading View loads the nib.
 */
using System;
using System.Linq;

using AppKit;
using Foundation;
using ObjCRuntime;

namespace MacInstaller
{
	[Register ("ExceptionViewController")]
	public class ExceptionViewController : NSViewController
	{
		#region Private Fields

		private Exception ex;
		#endregion

		#region Constructors
		/* These two constructors are required for any object deriving from MonoMac.AppKit.NSViewController because they are the hooks
		 * used by MonoMac to construct the correct C# object when a managed object is needed to match an unmanaged one */

		public ExceptionViewController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public ExceptionViewController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		public ExceptionViewController () : base ("ExceptionView", NSBundle.MainBundle)
		{
			Initialize ();
		}

		/// <summary>
		/// Keeps the exception so AwakeFromNib can read it after the nib loads.
		/// </summary>
		public ExceptionViewController (Exception ex) : base ("ExceptionView", NSBundle.MainBundle)
		{
			Initialize (ex);
		}
		#endregion

		#region Properties

		[Outlet]
		private NSTextField ExceptionType { get; set; }

		[Outlet]
		private NSTextField ExceptionMessage { get; set; }

		[Outlet]
		private NSButton DiscloseStackTrace { get; set; }

		[Outlet]
		private NSTextView StackTraceTextView { get; set; }

		[Outlet]
		private NSScrollView StackTraceScrollView { get; set; }

		/// <summary>
		/// Casts the loaded root view, so the nib's root must be an ExceptionView.
		/// </summary>
		public new ExceptionView View {
			get { return (ExceptionView)base.View; }
		}
		#endregion

		#region Private Methods
		void Initialize (Exception ex = null)
		{
			this.ex = ex;
		}
		#endregion

		#region Overriden Methods
		public override void AwakeFromNib ()
		{
			// ToString includes the type, message and stack trace. When there is no exception,
			// only placeholder texts are set and the stack trace view keeps its nib contents.
			if (ex != null) {
				ExceptionType.StringValue = ex.GetType ().FullName;
				ExceptionMessage.StringValue = ex.Message;
				StackTraceTextView.Value = ex.ToString ();
			} else {
				ExceptionType.StringValue = "No exception type information.";
				ExceptionMessage.StringValue = "No exception message available.";
			}
		}
		#endregion
	}
}
