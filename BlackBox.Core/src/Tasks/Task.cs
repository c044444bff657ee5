/*
 * Defines the task contract: lifecycle events, run counting and condition flags, and Execute,
 * Resume and Abort control, plus the handler delegates and enums for results, update kinds and
 * message kinds.
 */
using System;

namespace BlackBox.Core.Tasks
{
    // Task
    public interface ITask
    {
        event TaskEventHandler Starting;

        event TaskEventHandler Pausing;

        event TaskEventHandler Completing;

        event TaskEventHandler Complete;

        event TaskEventHandler TaskFail;

        event TaskEventHandler TaskFailOrAbort;

        event TaskUpdateEventHandler Update;

        string Name { get; }

        bool IsRunning { get; }

        int RunLimit { get; }

        int RunCount { get; set; }

        bool HasRunsRemaining { get; }

        bool FinishIfPass { get; }

        bool Pause { get; }

        bool SaveSigmaReportOnCompletion { get; set; }

        bool BranchCondition { get; set; }

        bool PassCondition { get; set; }

        bool FailCondition { get; set; }

        bool IgnoreFail { get; set; }

        bool AdvancedTest { get; set; }

        // Execution
        //
        // These methods handle the execution logic of a task.

        void Execute(ExecutionContext context);

        void Resume(ExecutionContext context);

        void Abort();
    }

    /// <summary>
    /// ABORTED is first, so an unset TaskResult defaults to ABORTED.
    /// </summary>
    public enum TaskResult
    {
        ABORTED,
        PASSED,
        PASSED_BIN2,
        FAILED
    }

    public delegate void TaskEventHandler(ITask sender, TaskEventArgs args);

    /// <summary>
    /// Update events carry a TaskUpdateType so one handler can tell progress, reset, child start or
    /// stop and form requests apart.
    /// </summary>
    public delegate void TaskUpdateEventHandler(ITask sender, TaskUpdateType type, TaskUpdateEventArgs args);

    public enum TaskUpdateType
    {
        Progress,
        Reset,
        ChildStart,
        ChildStop,
        ShowTaskUiForm
    }

    public enum MessageStatus
    {
        Time,
        I2CWrite,
        I2CRead,
        I2CError
    }

    /// <summary>
    /// No access modifier, so this interface is internal to its assembly.
    /// </summary>
    interface iBarcodeValidate
    {
        bool ValidateBarcode();

        /// <summary>
        /// The barcode is passed by ref, so implementations may replace the caller's string.
        /// </summary>
        bool SetBarcode(ref string barcode);

    }
}
