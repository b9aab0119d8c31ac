/*
 * Formats a message and writes it to the Application event log under the Lanrora source, tracing
 * it instead when the write fails.
 */
namespace Lanrora.Logger
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// Writes to the Application event log under the source "Lanrora".
    /// </summary>
    public static class Log
    {
        public const string Source = "Lanrora";

        public static void Write(EventLogEntryType type, string format, params object[] args)
        {
            // Formatting happens before the try, so a bad format string throws to the caller.
            string message = String.Format(format, args);
            try
            {
                EventLog.WriteEntry(Source, message, type);
            }
            catch (Exception e)
            {
                Tracer.Rade.Error(e, "Event log write failed: {0}", message);
            }
        }
    }
}
