/*
 * Drives the error report page. When its nib loads, it writes every posted error from the shared
 * InstallationState into a text view as styled, indented text, including each exception's type,
 * message and stack trace and those of its inner exceptions. Adding the page hides the window's
 * error indicator and, when the error context asks to terminate, enables Quit. Removing the page
 * shows errors again, or disables Quit and terminates the app in that same case. Both navigation
 * directions lead to the page recorded in the error context.
 */
using System;

using AppKit;
using Foundation;

using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Mac;

namespace MacInstaller
{
    [Register ("WizardPageErrorController")]
    public class WizardPageErrorController : WizardPageBaseController
    {
        /// <summary>
        /// Shared attributed newline used between lines and between error entries.
        /// </summary>
        private static readonly NSAttributedString newline = new NSAttributedString(Environment.NewLine);
        /// <summary>
        /// FireBrick is used for titles and exception types; DarkRed is used for messages.
        /// </summary>
        private static readonly NSColor FireBrick = NSColor.FromDeviceRgba(0.6980392f, 0.1333333f, 0.1333333f, 1.0f);
        private static readonly NSColor DarkRed = NSColor.FromDeviceRgba(0.5450981f, 0.000000f, 0.000000f, 1.0f);

        public WizardPageErrorController (IntPtr handle) : base(handle)
        {
            Initialize();
        }

        [Export ("initWithCoder:")]
        public WizardPageErrorController (NSCoder coder) : base(coder)
        {
            Initialize();
        }

        public WizardPageErrorController() : base("WizardPageError", NSBundle.MainBundle)
        {
            Initialize();
        }

        [Outlet]
        private NSTextView ErrorsTextView { get; set; }

        public new WizardPageError View => (WizardPageError)base.View;

        private void Initialize()
        {
            // Marks the page as outside the normal step order; the null bullet text becomes empty
            // in the base Initialize.
            OutOfSequence = true;

            Initialize(WizardPages.ErrorPage, null, "Error report");
        }

        public override void AwakeFromNib()
        {
            FormatErrorDetail(InstallationState.Instance);
        }

        private void FormatErrorDetail(InstallationState state)
        {
            var items = state.PostedErrors;
            var errors = ErrorsTextView;

            // A missing or empty error list shows one bold red notice instead.
            if (items == null || items.Count == 0)
            {
                AppendLineWithStyle(errors, "No errors to report.", NSColor.Red, NSFontTraitMask.Bold);

                return;
            }

            NSTextStorage text = errors.TextStorage;
            foreach (var ctx in items)
            {
                if (ctx == null)
                {
                    continue;
                }

                bool exceptionMessageUsed;
                // exceptionMessageUsed tells whether the title already is the exception message,
                // so that message is not printed a second time below.
                var title = FormatErrorSummary (ctx, out exceptionMessageUsed);

                if (title == null)
                {
                    continue;
                }

                // A blank summary (no ErrorSummary and an empty exception message) gives only a
                // blank line, and that entry's exception details are skipped.
                if (title.Length == 0)
                {
                    text.Append(newline);

                    continue;
                }

                // The title is written without a leading newline because the previous entry
                // already ended with two.
                AppendLineWithStyle(errors, title, FireBrick, NSFontTraitMask.Bold, prependNewline: false);

                Exception ex = ctx.Exception;

                if (ex != null)
                {
                    if (!exceptionMessageUsed)
                    {
                        AppendLineWithStyle(errors, ex.Message, DarkRed, NSFontTraitMask.Bold, 1);
                    }

                    FormatStackTraceRecursively(errors, ex, 0);
                }

                // Two newlines leave a blank line between entries.
                text.Append(newline);
                text.Append(newline);
            }
        }

        /// <summary>
        /// Each level writes the exception's type, message and stack at indent+1 and recurses into
        /// inner exceptions at indent+2. Example: a top-level exception at indent 0 gets 8-point
        /// indents, and its inner exception's lines land at indent 3, which is 24 points.
        /// </summary>
        private void FormatStackTraceRecursively(NSTextView errors, Exception ex, int indent)
        {
            if (ex == null)
            {
                return;
            }

            AppendLineWithStyle(errors, $"Exception type: {ex.GetType()}", FireBrick, indent: indent+1);

            if (!string.IsNullOrEmpty(ex.Message))
            {
                AppendLineWithStyle(errors, $"Message: {ex.Message}", DarkRed, indent: indent+1);
            }

            var ae = ex as System.AggregateException;

            FormatStackTrace(errors, ex, indent+1);

            // When an AggregateException has any inner exceptions, all of them are printed instead
            // of following InnerException; every other case follows the single InnerException
            // chain.
            if (ae != null && ae.InnerExceptions != null && ae.InnerExceptions.Count > 0)
            {
                foreach (var iex in ae.InnerExceptions)
                {
                    FormatStackTraceRecursively(errors, iex, indent+2);
                }
            }
            else if (ex.InnerException != null)
            {
                FormatStackTraceRecursively(errors, ex.InnerException, indent+2);
            }
        }

        private void FormatStackTrace(NSTextView errors, Exception ex, int indent = 2)
        {
            var stack = ex.StackTrace;

            if (string.IsNullOrEmpty(stack))
            {
                return;
            }

            var text = errors.TextStorage;
            // Splitting on '\n' and trimming removes carriage returns and leading spaces; blank
            // lines are kept as bare newlines.
            var lines = stack.Split('\n');

            foreach (var line in lines)
            {
                var frame = line.Trim();

                if (string.IsNullOrEmpty(frame))
                {
                    text.Append(newline);
                }
                else
                {
                    AppendLineWithStyle(errors, frame, NSColor.Black, NSFontTraitMask.Italic, indent);
                }
            }
        }

        private void AppendLineWithStyle(NSTextView errors, string line, NSColor color, NSFontTraitMask? trait = null, int indent = 0, bool prependNewline = true)
        {
            // Empty text writes nothing at all, not even the leading newline.
            if (string.IsNullOrEmpty(line))
            {
                return;
            }

            var text = errors.TextStorage;

            if (prependNewline)
            {
                text.Append(newline);
            }

            var font = AddStyleToFont(errors.Font, trait);
            var formatted = GetStyledString(line, color, font, indent);

            text.Append(formatted);
        }

        private NSFont AddStyleToFont(NSFont templateFont, NSFontTraitMask? trait)
        {
            // Falls back to the small system font when the text view has no font.
            if (templateFont == null)
            {
                templateFont = NSFont.SystemFontOfSize(NSFont.SmallSystemFontSize);
            }

            if (trait == null)
            {
                return templateFont;
            }

            return NSFontManager.SharedFontManager.ConvertFont(templateFont, trait.Value);
        }

        private NSAttributedString GetStyledString(string str, NSColor color, NSFont font, int indent)
        {
            var attrib = new NSMutableDictionary();

            attrib.Add(NSStringAttributeKey.Font, font);
            attrib.Add(NSStringAttributeKey.ForegroundColor, color);

            if (indent > 0)
            {
                // Eight points per indent level, applied to both the first line and wrapped lines
                // so the whole block stays aligned.
                float margin = indent * 8;
                var paragraphStyle = new NSMutableParagraphStyle();

                paragraphStyle.FirstLineHeadIndent = margin;
                paragraphStyle.HeadIndent = margin;
                attrib.Add(NSStringAttributeKey.ParagraphStyle, paragraphStyle);
            }

            return new NSAttributedString(str, NSDictionary.FromDictionary(attrib));
        }

        /// <summary>
        /// Returns null only for a null context. Otherwise it returns ErrorSummary, then the
        /// exception message, and an empty string when neither is available.
        /// </summary>
        private string FormatErrorSummary(ErrorContext ec, out bool exceptionMessageUsed)
        {
            var summary = "";

            exceptionMessageUsed = false;

            if (ec == null)
            {
                // Null skipped.
                return null;
            }

            if (!string.IsNullOrEmpty(ec.ErrorSummary))
            {
                summary = ec.ErrorSummary;
            }
            else if (ec.Exception != null)
            {
                summary = ec.Exception.Message;
                exceptionMessageUsed = true;
            }

            return summary;
        }

        /// <summary>
        /// Does not call the base method, so Owner is not set for this page; it only adjusts the
        /// window's Quit and error controls.
        /// </summary>
        public override void AddedToOwner(MainWindowController owner)
        {
            if (owner != null)
            {
                var ctx = InstallationState.Instance.ErrorContext;

                if (ctx != null && ctx.TerminateApplication == true)
                {
                    owner.EnableQuit();
                }

                owner.HideErrors();
            }
        }

        public override void RemovedFromOwner(MainWindowController owner)
        {
            if (owner != null)
            {
                var ctx = InstallationState.Instance.ErrorContext;

                // Leaving the page after such an error disables Quit and terminates the app
                // instead of returning to the wizard.
                if (ctx != null && ctx.TerminateApplication == true)
                {
                    // Prevent the user from reentering this path.
                    owner.DisableQuit();

                    NSRunningApplication.CurrentApplication.Terminate();
                }

                owner.ShowErrors();
            }
        }

        public override WizardPages SelectNextPage()
        {
            return GetReturnPage();
        }

        public override WizardPages SelectPreviousPage()
        {
            return GetReturnPage();
        }

        public override void BeforeContinue()
        {
            // Do nothing.
        }

        private WizardPages GetReturnPage()
        {
            var ctx = InstallationState.Instance.ErrorContext;
            var page = WizardPages.Unknown;

            // Only a value whose type is exactly WizardPages counts. Anything else, or ErrorPage
            // itself, gives Unknown, so the page never leads back to itself.
            if (ctx != null && ctx.ReturnToPage != null && ctx.ReturnToPage.GetType() == typeof(WizardPages))
            {
                page = (WizardPages)ctx.ReturnToPage;

                if (page == WizardPages.ErrorPage)
                {
                    page = WizardPages.Unknown;
                }
            }

            return page;
        }

        [Action ("OnOpenInstallationLogClicked:")]
        private void OnOpenInstallationLogClicked(NSButton sender)
        {
            Xamarin.Web.Installer.Utilities.OpenInstallationLog();
        }
    }
}
