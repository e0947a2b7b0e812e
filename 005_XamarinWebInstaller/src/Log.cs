/*
 * Central static log. Any thread can call the level methods, which format the message, replace
 * anonymization keys, attach the result to an error context and queue it. A foreground thread
 * started by the static constructor drains the queue every 100 ms. It hands each context to every
 * registered logger whose trigger level allows it, or to a fallback file when no logger is
 * registered. Error and Exception calls also post a telemetry fault. QuitWriters must be called at
 * shutdown; it ends the central writer, which otherwise keeps the process alive, hands on what is
 * still queued and then stops each logger's thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

using Microsoft.VisualStudio.Telemetry;
using Xamarin.Installer.Common;

namespace Xamarin.Web.Installer
{
    public static class Log
    {
        /// <summary>
        /// Maximum wait for the central writer and each logger's worker thread in QuitWriters, in
        /// milliseconds.
        /// </summary>
        const int LOGGER_THREAD_JOIN_TIMEOUT = 15 * 1000; // 15s
        
        /// <summary>
        /// Filled by WriteToLoggers on any thread and drained only by WriterWorker.
        /// </summary>
        static readonly ConcurrentQueue <IErrorContext>          logMessageQueue = new ConcurrentQueue <IErrorContext> ();
        /// <summary>
        /// Keyed by the ID that RegisterLogger assigns. ConcurrentDictionary allows enumeration
        /// while loggers are added or removed on other threads.
        /// </summary>
        static readonly ConcurrentDictionary <uint, ILogger> loggers         = new ConcurrentDictionary <uint, ILogger> ();

        /// <summary>
        /// Last ID handed out; it is incremented atomically, so the first logger gets 1.
        /// </summary>
        static int loggerId;
        /// <summary>
        /// Set by QuitWriters; the WriterWorker loop ends after the pass that first sees it.
        /// </summary>
        static bool quit;
        static Thread writer;
        
        /// <summary>
        /// Text to hide: each key found in a message is replaced by its value before the message is
        /// queued. Entries are applied in dictionary order, which is unspecified, so overlapping
        /// keys can give results that depend on order.
        /// </summary>
        public static ConcurrentDictionary <string, string> AnonymizationMappings {
            get; private set;
        }

        static Log ()
        {
            AnonymizationMappings = new ConcurrentDictionary <string, string> (StringComparer.Ordinal);

            // Not a background thread, so the process stays alive until QuitWriters sets quit.
            writer = new Thread (WriterWorker);
            writer.IsBackground = false;
            writer.Start ();
        }
        
        /// <summary>
        /// Returns the new ID, or -1 for null. The ID is also stored in logger.ID, which
        /// UnregisterLogger uses to find the entry.
        /// </summary>
        public static int RegisterLogger (ILogger logger)
        {
            if (logger == null)
                return -1;
            
            logger.ID = (uint)Interlocked.Increment (ref loggerId);
            loggers [logger.ID] = logger;
            return (int)logger.ID;
        }
        
        public static void UnregisterLogger (ILogger logger)
        {
            if (logger == null || loggers.IsEmpty || !loggers.ContainsKey (logger.ID))
                return;
            
            ILogger dummy;
            
            loggers.TryRemove (logger.ID, out dummy);
        }

        #region Debug logging
        public static void Debug (string message)
        {
            Debug (message, (IErrorContext)null);
        }
        
        public static void Debug (string format, params object[] parms)
        {
            Debug (format, (IErrorContext)null, parms);
        }
        
        public static void Debug (string format, IErrorContext context)
        {
            // Casting null to object[] passes no parameters, so FormatWithFallback returns the
            // text unchanged and braces in it are never read as format items.
            Debug (format, context, (object[])null);
        }
        
        public static void Debug (string format, IErrorContext context, params object[] parms)
        {
            string message = FormatWithFallback (format, parms);
            if (message == null)
                return;

            WriteToLoggers(LogErrorLevel.Debug, context, message);
        }
        
        public static void Debug (string message, Exception ex)
        {
            Debug (message, ex, (IErrorContext)null);
        }
        
        public static void Debug (string format, Exception ex, params object[] parms)
        {
            Debug (format, ex, (IErrorContext)null, parms);
        }
        
        public static void Debug (string format, Exception ex, IErrorContext context, params object[] parms)
        {
            string message = FormatWithFallback (format, parms);
            if (message == null)
                return;
            
            Debug (message, ex, context);
        }
        
        /// <summary>
        /// Without a context, a new one is created to carry the exception. The exception's full
        /// text is appended to the message on a new line.
        /// </summary>
        static void Debug (string message, Exception ex, IErrorContext context)
        {
            if (context == null)
                context = new InternalErrorContext { Exception = ex };

            var sb = new StringBuilder (message);
            
            if (ex != null) {
                sb.AppendLine ();
                sb.Append (ex.ToString ());
            }

            WriteToLoggers(LogErrorLevel.Debug, context, sb.ToString ());
        }
        #endregion

        #region Error logging
        public static void Error (string message)
        {
            Error (message, (IErrorContext)null);
        }
        
        public static void Error (string format, params object[] parms)
        {
            Error (format, (IErrorContext)null, parms);
        }
        
        public static void Error (string format, IErrorContext context)
        {
            Error (format, context, (object[])null);
        }
        
        public static void Error (string format, IErrorContext context, params object[] parms)
        {
            string message = FormatWithFallback (format, parms);
            if (message == null)
                return;

            // The fault posts the unformatted format string, so the telemetry event carries no
            // argument values.
            Analytics.session.PostFault ("xamarininstaller/logging/error",  format);

            WriteToLoggers(LogErrorLevel.Error, context, message);
        }
        #endregion

        #region Exception logging
        public static void Exception (string message, Exception ex)
        {
            Exception (message, ex, (IErrorContext)null);
        }

        public static void Exception (string format, Exception ex, params object[] parms)
        {
            Exception (format, ex, (IErrorContext)null, parms);
        }

        public static void Exception (string format, Exception ex, IErrorContext context, params object[] parms)
        {
            string message = FormatWithFallback (format, parms);
            if (message == null)
                return;
            
            Exception (message, ex, context);
        }
        
        static void Exception (string message, Exception ex, IErrorContext context)
        {
            if (context == null)
                context = new InternalErrorContext { Exception = ex };

            var sb = new StringBuilder (message);
            if (ex != null) {
                sb.AppendLine ();
                sb.Append (ex.ToString ());
            }

            // Unlike Error, this posts the formatted message together with the exception object.
            Analytics.session.PostFault ("xamarin/installer/taskmanager/exception", message, ex);

            WriteToLoggers(LogErrorLevel.Exception, context, sb.ToString ());
        }
        #endregion

        #region Logging file contents
        /// <summary>
        /// Queues only the path, and no anonymization is applied to it. Paths that do not exist
        /// when this is called are skipped.
        /// </summary>
        public static void FileContents (LogErrorLevel level, string filePath, IErrorContext context = null)
        {
            if (String.IsNullOrEmpty (filePath))
                return;
            
            if (!File.Exists (filePath))
                return;
            
            // We'll let the loggers sort out as to whether to read the contents themselves,
            // or send as a path to their remote endpoint
            WriteToLoggers (level, context, filePath, true);
        }
        #endregion

        #region Info logging
        public static void Info (string message)
        {
            Info (message, (IErrorContext)null);
        }

        public static void Info (string format, params object[] parms)
        {
            Info (format, (IErrorContext)null, parms);
        }

        public static void Info (string format, IErrorContext context)
        {
            Info (format, context, (object[])null);
        }

        public static void Info (string format, IErrorContext context, params object[] parms)
        {
            string message = FormatWithFallback (format, parms);
            if (message == null)
                return;

            WriteToLoggers(LogErrorLevel.Info, context, message);
        }
        #endregion

        #region Warning logging
        public static void Warning (string message)
        {
            Warning (message, (IErrorContext)null);
        }

        public static void Warning (string format, params object[] parms)
        {
            Warning (format, (IErrorContext)null, parms);
        }

        public static void Warning (string format, IErrorContext context)
        {
            Warning (format, context, (object[])null);
        }

        public static void Warning (string format, IErrorContext context, params object[] parms)
        {
            string message = FormatWithFallback (format, parms);
            if (message == null)
                return;
            
            WriteToLoggers(LogErrorLevel.Warning, context, message);
        }
        #endregion
        
        /// <summary>
        /// Sets quit and waits up to 15 s for WriterWorker to hand on what is still queued and end.
        /// Then it tells each logger to quit and joins its worker thread for up to 15 s; a timeout
        /// or exception is written through BaseLogger.WriteFallback and the loop moves on.
        /// </summary>
        public static void QuitWriters ()
        {
            quit = true;
            writer.Join (LOGGER_THREAD_JOIN_TIMEOUT);

            foreach (var kvp in loggers) {
                ILogger logger = kvp.Value;
                
                if (logger == null)
                    continue;

                try {
                    logger.Quit = true;
                    Thread t = logger.WorkerThread;

                    if (t != null && !t.Join (LOGGER_THREAD_JOIN_TIMEOUT))
                        BaseLogger.WriteFallback (LogErrorLevel.Error, "Failed to join logger worker thread.");
                } catch (Exception ex) {
                    BaseLogger.WriteFallback (LogErrorLevel.Error, String.Format ("Failed to join logger worker thread. {0}", ex.ToString ()));
                }
            }
        }

        /// <summary>
        /// Returns null for a null or empty format, which makes every caller drop the message. With
        /// no parameters the format is returned as is. A failing String.Format yields a marker text
        /// instead of throwing; for example, a format of "{0" becomes "Invalid format: {0".
        /// </summary>
        static string FormatWithFallback (string format, params object[] parms)
        {
            if (String.IsNullOrEmpty (format))
                return null;

            if (parms == null || parms.Length == 0)
                return format;

            try {
                return String.Format (format, parms);
            } catch (FormatException) {
                return "Invalid format: " + format;
            } catch (Exception ex) {
                return "Exception '" + ex.GetType () + "' caught while trying to format: " + format;
            }
        }
        
        /// <summary>
        /// Anonymizes the data unless it is a file path, then stamps the level, data and path flag
        /// onto a new context and queues it. A context supplied by the caller gives only its logger
        /// data and exception, so it can carry several messages. Null data becomes an empty string
        /// and is not anonymized.
        /// </summary>
        static void WriteToLoggers(LogErrorLevel level, IErrorContext context, string data, bool isFilePath = false)
        {
            if (data == null) {
                data = String.Empty;
            } else if (!isFilePath) {
                foreach (KeyValuePair <string, string> mapping in AnonymizationMappings) {
                    string key = mapping.Key;
                    string value = mapping.Value;
                    if (String.IsNullOrEmpty(key)) continue;
                    if (!data.Contains(key)) continue;
                    data = data.Replace(key, value);
                }
            }
            
            context = new InternalErrorContext { LoggerData = context?.LoggerData, Exception = context?.Exception };
            
            context.Level = level;
            context.Data = data;
            context.DataIsFilePath = isFilePath;
            
            logMessageQueue.Enqueue (context);
        }
        
        /// <summary>
        /// Drains the whole queue and then sleeps 100 ms. A null entry or a failed dequeue is
        /// skipped.
        /// </summary>
        static void WriterWorker ()
        {
            // Once quit is seen, the queue is drained one last time before the loop ends.
            for (bool last = false; !last; ) {
                last = quit;
                while (!logMessageQueue.IsEmpty) {
                    IErrorContext c;
                    
                    if (!logMessageQueue.TryDequeue (out c) || c == null)
                        continue;

                    WriteContextToLoggers (c);
                }
                
                if (!last)
                    Thread.Sleep (100);
            }
        }
        
        /// <summary>
        /// A logger whose TriggerLevel is above the message level is skipped, so only messages at
        /// or above its threshold reach it. If Enqueue throws, the exception goes to stderr and the
        /// message to the fallback file, and the remaining loggers still receive it.
        /// </summary>
        static void WriteContextToLoggers (IErrorContext context)
        {
            if (context == null)
                return;

            if (loggers.IsEmpty) {
                WriteToFallbackFile(context);
                return;
            }
            
            ILogger logger;
            
            foreach (var kvp in loggers) {
                logger = kvp.Value;
                if (logger == null)
                    continue;

                try {
                    if (logger.TriggerLevel > context.Level)
                        continue;
                    
                    logger.Enqueue (context);
                } catch (Exception ex) {
                    Console.Error.WriteLine (ex);
                    WriteToFallbackFile(context);
                }
            }
        }

        /// <summary>
        /// If the fallback file cannot be written, the text goes to BaseLogger.WriteFallback and
        /// the exception to stderr.
        /// </summary>
        static void WriteToFallbackFile(IErrorContext context)
        {
            try {
                BaseLogger.WriteContextToFile(context, BaseLogger.FallbackLogFilePath);
            } catch (Exception ex) {
                BaseLogger.WriteFallback(context.Level, BaseLogger.GetTextFromContext(context));
                Console.Error.WriteLine(ex);
            }
        }
    }
}
