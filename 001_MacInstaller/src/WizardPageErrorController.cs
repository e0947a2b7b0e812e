/*
 * Builds a coloured, indented error report in a text view from the errors posted on the shared
 * installation state, once the nib has loaded. Each error gets a summary line, then its
 * exception's type, message and trimmed stack trace, recursing into inner or aggregated exceptions
 * at deeper indents. Every line goes through one helper that applies colour, font trait and
 * indent. Both Next and Previous return to the page stored in the global error context, and
 * leaving the page terminates the application when that context is flagged to do so.
 */
using System;

using Foundation;
using AppKit;

using Xamarin.Web.Installer;
using System.Collections.Generic;

namespace MacInstaller
{
	[Register ("WizardPageErrorController")]
	public class WizardPageErrorController : WizardPageBaseController
	{
		#region Color definitions

		/// <summary>
		/// Shared separator string, appended both as blank lines and as the break before each
		/// styled line.
		/// </summary>
		private static readonly NSAttributedString newline;
		private static readonly NSColor FireBrick;
		private static readonly NSColor DarkRed;

		#endregion

		static WizardPageErrorController ()
		{
			newline = new NSAttributedString (Environment.NewLine);
			// Colours are written as 0–255 components scaled into the 0–1 range that device RGBA
			// expects.
			FireBrick = NSColor.FromDeviceRgba (178f / 255f, 34f / 255f, 34f / 255f, 1f);
			DarkRed = NSColor.FromDeviceRgba (139f / 255f, 0f / 255f, 0f / 255f, 1f);
		}

		#region Constructors

		public WizardPageErrorController (IntPtr handle)
			: base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public WizardPageErrorController (NSCoder coder)
			: base (coder)
		{
			Initialize ();
		}

		public WizardPageErrorController ()
			: base ("WizardPageError", NSBundle.MainBundle)
		{
			Initialize ();
		}

		#endregion

		#region Strongly typed views

		[Outlet ("ErrorsTextView")]
		NSTextView ErrorsTextView { get; set; }

		new public WizardPageError View {
			get { return (WizardPageError)base.View; }
		}

		#endregion

		void Initialize ()
		{
			OutOfSequence = true;
			Initialize (WizardPages.ErrorPage, null, "Error report");
		}

		public override void AwakeFromNib ()
		{
			// The report is built here, after the nib's outlets are connected, so ErrorsTextView
			// is set; only the errors posted by this point are shown.
			FormatErrorDetail (InstallationState.Instance);
		}

		void FormatErrorDetail (InstallationState state)
		{
			IList<ErrorContext> postedErrors = state.PostedErrors;
			bool exceptionMessageUsed;
			string errorMessage;
			NSTextView errors = ErrorsTextView;

			// A null or empty list yields a single italic red placeholder line instead of a
			// report.
			if (postedErrors == null || postedErrors.Count == 0) {
				AppendLineWithStyle (errors, 
					"No errors to report.", 
					NSColor.Red, 
					NSFontTraitMask.Italic);
				return;
			}

			NSTextStorage ts = errors.TextStorage;
			foreach (ErrorContext error in postedErrors) {
				if (error == null)
					continue;

				// Summary part
				errorMessage = FormatErrorSummary (error, out exceptionMessageUsed);
				// Null comes back only for a null error, which is already skipped above; an empty
				// string means the error has neither a summary nor an exception.
				if (errorMessage == null)
					continue;
				// Errors without a summary only add an empty line
				if (errorMessage.Length == 0) {
					ts.Append (newline);
					continue;
				}

				
				// The first line of each error is not preceded by a newline, because the previous
				// error already ended with two.
				AppendLineWithStyle (errors, 
					errorMessage, 
					FireBrick,
					NSFontTraitMask.Italic,
					0,
					false);

				// Exception part
				Exception ex = error.Exception;
				if (ex != null) {
					// When the summary was taken from the exception message, the message is not
					// repeated here.
					if (!exceptionMessageUsed)
						AppendLineWithStyle (errors, 
							ex.Message,
							DarkRed,
							NSFontTraitMask.Italic, 
							1);

					FormatStackTraceRecursively (errors, ex, 0);
				}
				ts.Append (newline);
				ts.Append (newline);
			}
		}

		/// <summary>
		/// Processes through an exception, and all child exceptions if there are any.
		/// </summary>
		/// <param name="errors">A text view to format the text in.</param>
		/// <param name="ex">An exception to format.</param>
		/// <param name="indent">An indent level.</param>
		void FormatStackTraceRecursively (NSTextView errors, Exception ex, int indent)
		{
			// Each level prints its type and message at indent+1, then its stack trace, then
			// children at indent+2. For example, a top call at 0 puts the type at level 1 (8
			// points) and an inner exception's type at level 3 (24 points).
			if (ex == null)
				return;

			AppendLineWithStyle (errors,
				String.Format ("Exception type: {0}", ex.GetType ()),
				FireBrick,
				indent: indent + 1);

			if (!String.IsNullOrEmpty (ex.Message)) {
				AppendLineWithStyle (errors,
					String.Format ("Message: {0}", ex.Message),
					DarkRed,
					indent: indent + 1);
			}

			var agg = ex as AggregateException;
			FormatStackTrace (errors, ex, indent + 1);
			// An AggregateException's InnerExceptions take precedence, so its InnerException, the
			// first of that list, is not printed a second time.
			if (agg != null && agg.InnerExceptions != null && agg.InnerExceptions.Count > 0) {
				foreach (var innerEx in agg.InnerExceptions)
					FormatStackTraceRecursively (errors, innerEx, indent + 2);
			} else if (ex.InnerException != null) {
				FormatStackTraceRecursively (errors, ex.InnerException, indent + 2);
			}
		}

		void FormatStackTrace (NSTextView errors, Exception ex, int indent = 2)
		{
			string stackTrace = ex.StackTrace;

			if (String.IsNullOrEmpty (stackTrace))
				return;

			NSTextStorage ts = errors.TextStorage;
			// Splitting on '\n' and trimming removes any trailing '\r' and leading spaces; blank
			// trace lines become bare newlines.
			string[] stackTraceLinesArray = stackTrace.Split ('\n');
			string str;
			foreach (string stackTraceLine in stackTraceLinesArray) {
				str = stackTraceLine.Trim ();
				if (String.IsNullOrEmpty (str)) {
					ts.Append (newline);
					continue;
				}

				AppendLineWithStyle (errors, 
					str, 
					NSColor.Black,
					NSFontTraitMask.Unbold,
					indent);
			}
		}
	
		void AppendLineWithStyle (NSTextView errors, string line, NSColor color, NSFontTraitMask? trait = null, int indent = 0, bool prependNewline = true)
		{
			// A null or empty line adds nothing, not even its leading newline.
			if (String.IsNullOrEmpty (line))
				return;
			
			NSTextStorage errtext = errors.TextStorage;
			if (prependNewline)
				errtext.Append (newline);
			
			NSFont errFont = AddStyleToFont (errors.Font, trait);
			NSAttributedString errLine = GetStyledString (line, color, errFont, indent);
			errtext.Append (errLine);
		}

		NSFont AddStyleToFont (NSFont templateFont, NSFontTraitMask? trait)
		{
			// Falls back to the small system font when the view has no font set.
			if (templateFont == null)
				templateFont = NSFont.SystemFontOfSize (NSFont.SmallSystemFontSize);

			if (trait == null)
				return templateFont;

			return NSFontManager.SharedFontManager.ConvertFont (templateFont, (NSFontTraitMask)trait);
		}

		NSAttributedString GetStyledString (string str, NSColor color, NSFont font, int indent)
		{
			NSMutableDictionary dict = new NSMutableDictionary ();
			dict.Add (NSStringAttributeKey.Font, font);
			dict.Add (NSStringAttributeKey.ForegroundColor, color);
			if (indent > 0) {
				// One indent level is 8 points, applied to both the first and the wrapped lines;
				// level 3 gives 24 points.
				float indentWidth = indent * 8;
				var para = new NSMutableParagraphStyle ();
				para.FirstLineHeadIndent = indentWidth;
				para.HeadIndent = indentWidth;
				dict.Add (NSStringAttributeKey.ParagraphStyle, para);
			}
			return new NSAttributedString (str, NSDictionary.FromDictionary (dict));
		}

		string FormatErrorSummary (ErrorContext error, out bool exceptionMessageUsed)
		{
			exceptionMessageUsed = false;
			if (error == null)
				return null;
			
			// Returns an empty string when the error has neither a summary nor an exception;
			// exceptionMessageUsed is true only when the exception message became the summary.
			string errorSummary = string.Empty;
			if (!string.IsNullOrEmpty (error.ErrorSummary))
				errorSummary = error.ErrorSummary;
			else if (error.Exception != null) {
				errorSummary = error.Exception.Message;
				exceptionMessageUsed = true;
			} 
			return errorSummary;
		}

		public override void AddedToOwner (MainWindowController owner)
		{
			if (owner != null) {
				ErrorContext errorContext = InstallationState.Instance.ErrorContext;
				// Quit is enabled only for a terminating error, and the owner's error display is
				// hidden while this page is shown.
				if (errorContext != null && errorContext.TerminateApplication)
					owner.EnableQuit ();

				owner.HideErrors ();
			}
		}

		public override void RemovedFromOwner (MainWindowController owner)
		{
			if (owner != null) {
				ErrorContext errorContext = InstallationState.Instance.ErrorContext;
				// Leaving the page after a terminating error quits the application; otherwise the
				// owner's error display is restored.
				if (errorContext != null && errorContext.TerminateApplication) {
					owner.DisableQuit ();
					NSRunningApplication.CurrentApplication.Terminate ();
				}
				owner.ShowErrors ();
			}
		}

		public override WizardPages SelectNextPage ()
		{
			return GetReturnPage ();
		}

		public override WizardPages SelectPreviousPage ()
		{
			return GetReturnPage ();
		}

		public override void BeforeContinue ()
		{
		}

		WizardPages GetReturnPage ()
		{
			ErrorContext errorContext = InstallationState.Instance.ErrorContext;
			WizardPages returnTo = WizardPages.Unknown;
			// ReturnToPage is used only if its runtime type is exactly WizardPages, and ErrorPage
			// maps to Unknown so the page never returns to itself.
			if (errorContext != null && errorContext.ReturnToPage != null && errorContext.ReturnToPage.GetType () == typeof(WizardPages)) {
				returnTo = (WizardPages)errorContext.ReturnToPage;
				if (returnTo == WizardPages.ErrorPage)
					returnTo = WizardPages.Unknown;
			}

			return returnTo;
		}

		#region Actions

		[Action ("OnOpenInstallationLogClicked:")]
		void OnOpenInstallationLogClicked (NSButton sender)
		{
			Utilities.OpenInstallationLog ();
		}

		#endregion
	}
}
