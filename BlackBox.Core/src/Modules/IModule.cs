using BlackBox.Core.AppSettings;
using BlackBox.Core.Services;

namespace BlackBox.Core.Modules
{
    /// <summary>
    /// Raised once when a module has finished; msg says why it failed.
    /// </summary>
    public delegate void CompletedCallback(IDevice device, bool success, string msg);

    /// <summary>
    /// Raised while a module runs, with the state it reached.
    /// </summary>
    public delegate void ProgressCallback(IDevice device, string state, double progress, string msg);

    /// <summary>
    /// A job that a ModuleTask runs on the device. Created by its public parameterless constructor;
    /// the task sets the properties before Start.
    /// </summary>
    public interface IModule
    {
        event CompletedCallback Complete;

        IDevice Device { get; set; }

        ILogService Logger { get; set; }

        ApplicationSetting AppSettings { get; set; }

        IPackageService Package { get; set; }

        /// <summary>
        /// Starts the job and returns whether it started; Complete follows, possibly within Start.
        /// </summary>
        bool Start();

        void Abort();
    }

    /// <summary>
    /// A module that waits for the operator to go on.
    /// </summary>
    public interface IContinueModule : IModule
    {
        void Continue();
    }

    /// <summary>
    /// A module that reports its progress.
    /// </summary>
    public interface IReportModuleExecutionProgress
    {
        event ProgressCallback Progress;
    }
}
