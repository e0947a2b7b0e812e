/*
 * Error context that carries one queued log message: its level, its text or file path, an optional
 * exception, and a list of extra logger data. Add creates that list on first use and ignores null
 * items.
 */
using System;
using System.Collections.Generic;

namespace Xamarin.Web.Installer
{
    public class LoggerErrorContext : IErrorContext
    {
        public LogErrorLevel Level       { get; set; }
        
        public List <ILoggerData> LoggerData { get; set; }

        public string    Data            { get; set; }
        public bool      DataIsFilePath  { get; set; }

        public Exception Exception       { get; set; }

        public void Add (ILoggerData loggerData)
        {
            if (loggerData == null)
                return;
            
            if (LoggerData == null)
                LoggerData = new List <ILoggerData> ();
            
            LoggerData.Add (loggerData);
        }
    }
}
