using System;
using BlackBox.Utilities.ExceptionHandling;

namespace BlackBox
{
    /// <summary>
    /// Runs an action through the top-level exception handler: an exception is written to the
    /// event log and to an error log file, and does not travel further up.
    /// </summary>
    public static class ExceptionHandlers
    {
        private static readonly ILogger logger = new DeferredLogger();

        /// <summary>
        /// Runs the action; an exception is logged and swallowed.
        /// </summary>
        public static void RecordExceptions(Action actionToExecute)
        {
            HandleExceptions(actionToExecute, exception => { });
        }

        /// <summary>
        /// Runs the action; an exception is logged and then handed to the handler.
        /// </summary>
        public static void HandleExceptions(Action actionToExecute, Action<Exception> handler)
        {
            TopLevelExceptionHandler.RunWithExceptionHandling(actionToExecute, handler, null, logger);
        }

        /// <summary>
        /// Creates the event log and file loggers on the first exception, so that a run without
        /// errors leaves no error log folder behind; all later exceptions go to the same file.
        /// </summary>
        private sealed class DeferredLogger : ILogger
        {
            private ILogger[] loggers;

            public void Log(string message)
            {
                lock (this)
                {
                    if (loggers == null)
                    {
                        loggers = new ILogger[] {new EventLogLogger(null), new FileLogger(null)};
                    }
                }

                foreach (var target in loggers)
                {
                    try
                    {
                        target.Log(message);
                    }
                    catch (Exception)
                    {
                        // As in the top-level handler: a failing logger does not stop the next one.
                    }
                }
            }
        }
    }
}
