using System;

namespace MelviRix.Log
{
    public enum EventLogEntryType
    {
        INFORMATION
    }

    /// <summary>
    /// The one shared log writer. Each entry is a timestamped line written through Trace.
    /// </summary>
    public class LogWriter
    {
        public static LogWriter Instance { get; } = new LogWriter();

        private LogWriter()
        {
        }

        public void WriteDebugLog(EventLogEntryType type, string message)
        {
            System.Diagnostics.Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, type, message));
        }
    }
}
