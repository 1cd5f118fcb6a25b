/*
 * Writes each entry as one Trace line of severity, bracketed category, source and message; the
 * overload without a category passes an empty one.
 */
using System;
using System.Diagnostics;

namespace Rendario.Logging
{
    /// <summary>
    /// Writes log entries through System.Diagnostics.Trace.
    /// </summary>
    public static class Log
    {
        public static void Write(string message, LogSeverity severity, string source)
        {
            Write(message, severity, string.Empty, source);
        }

        public static void Write(string message, LogSeverity severity, string category, string source)
        {
            // For example, Write("x", LogSeverity.Notification, "src") gives "Notification [] src:
            // x".
            Trace.WriteLine(string.Format("{0} [{1}] {2}: {3}", severity, category, source, message));
        }

        public static void WriteException(string message, string category, string source, Exception exception)
        {
            // The exception text follows on a new line, always at Normal severity.
            Write(message + Environment.NewLine + exception, LogSeverity.Normal, category, source);
        }
    }
}
