// Stand-in for the application's logging assembly (namespace Rendario.Logging): writes each entry to
// System.Diagnostics.Trace, so any trace listener (a test's, or the console) receives it.
using System;
using System.Diagnostics;

namespace Rendario.Logging
{
    public enum LogSeverity
    {
        Debug,
        Information,
        Error
    }

    public static class Log
    {
        public static void Write(string message)
        {
            Write(message, LogSeverity.Information, null);
        }

        public static void Write(string message, LogSeverity severity, string category)
        {
            Trace.WriteLine(string.Format("{0} [{1}] {2}", severity, category, message));
        }

        public static void WriteException(string message, string category, string source, Exception exception)
        {
            Write(string.Format("{0} ({1}): {2}", message, source, exception), LogSeverity.Error, category);
        }
    }
}
