using System.Diagnostics;

namespace BlackBox.Utilities.ExceptionHandling
{
    /// <summary>
    /// Writes errors to the Windows event log under the given source, or "JalreFen" when none is
    /// given.
    /// </summary>
    internal sealed class EventLogLogger : ILogger
    {
        private readonly string source;

        public EventLogLogger(string logSource)
        {
            source = string.IsNullOrEmpty(logSource) ? "JalreFen" : logSource;
        }

        public void Log(string message)
        {
            // Creating a source needs administrative rights, so a missing source makes the message
            // silently dropped instead of registered here.
            if (!EventLog.SourceExists(source))
            {
                return;
            }

            using (var eventLog = new EventLog {Source = source})
            {
                eventLog.WriteEntry(message, EventLogEntryType.Error, eventID: 1);
            }
        }
    }
}
