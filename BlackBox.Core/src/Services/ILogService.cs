namespace BlackBox.Core.Services
{
    /// <summary>
    /// Writes time stamped lines to the run's log.
    /// </summary>
    public interface ILogService
    {
        void Log(string msg);
        void Log(string format, params object[] args);
    }
}
