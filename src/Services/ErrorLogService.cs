/*
 * Appends each exception, with a timestamp and context tag, to errors.log beside the executable.
 */
using System;
using System.IO;

namespace ZENBEVIK.Ingest.Services
{
    public static class ErrorLogService
    {
        public const string LogFileName = "errors.log";

        public static void LogException(Exception exception, string context)
        {
            // I/O and permission failures while writing are swallowed, so logging cannot raise a
            // second error. Other exception types still propagate.
            try
            {
                File.AppendAllText(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LogFileName),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + context + "] " + exception + Environment.NewLine);
            }
            catch (Exception logException) when (logException is IOException || logException is UnauthorizedAccessException)
            {
            }
        }
    }
}
