/*
 * Shows an exception's type, message and full text in views from the ExceptionView nib. The
 * exception is stored at construction and copied into the outlets only in AwakeFromNib, once they
 * are connected.
 */
using System;

using AppKit;
using Foundation;
using CoreGraphics;

namespace MacInstaller
{
	[Register ("ExceptionViewController")]
	public class ExceptionViewController : NSViewController
	{
		Exception ex;
		
		public ExceptionViewController (IntPtr handle)
			: base (handle)
		{
			Initialize ();
		}
		
		[Export ("initWithCoder:")]
		public ExceptionViewController (NSCoder coder)
		    : base (coder)
		{
			Initialize ();
		}
		
		public ExceptionViewController ()
		    : base ("ExceptionView", NSBundle.MainBundle)
		{
			Initialize ();
		}
		
		/// <summary>
		/// Only this constructor stores an exception; the others leave it null, and AwakeFromNib
		/// then shows placeholder texts.
		/// </summary>
		public ExceptionViewController (Exception ex)
		    : base ("ExceptionView", NSBundle.MainBundle)
		{
			Initialize (ex);
		}
		
		[Outlet]
		NSTextField ExceptionType { get; set; }

		[Outlet]
		NSTextField ExceptionMessage { get; set; }

		[Outlet]
		NSButton DiscloseStackTrace { get; set; }
		
		[Outlet]
		NSTextView StackTraceTextView { get; set; }
		
		[Outlet]
		NSScrollView StackTraceScrollView { get; set; }
		
		public new ExceptionView View {
			get { return (ExceptionView) base.View; }
		}
		
		void Initialize (Exception ex = null)
		{
			this.ex = ex;
		}
		
		public override void AwakeFromNib ()
		{
			if (ex != null) {
				ExceptionType.StringValue = ex.GetType ().FullName;
				ExceptionMessage.StringValue = ex.Message;
				// ToString includes the message, stack trace and any inner exceptions.
				StackTraceTextView.Value = ex.ToString ();
			} else {
				// The stack trace view keeps whatever the nib defines.
				ExceptionType.StringValue = "No exception type information.";
				ExceptionMessage.StringValue = "No exception message available.";
			}
		}
	}
}
