using System;
using System.Diagnostics;

namespace LORRIVEX.Logging
{
    /// <summary>
    /// Writes the library's log messages to System.Diagnostics.Trace.
    /// </summary>
    public static class ApplicationLogger
    {
        public static void LogError(string message, Exception exception)
        {
            Trace.TraceError("{0} {1}", message, exception);
        }

        public static void LogDebug(string message)
        {
            Trace.WriteLine(message);
        }
    }
}
