/*
 * Turns off the Windows 7 touch-screen service through the same native interop call as the start
 * task, passing false for both flags, then reports PASSED. Nothing from that call is checked, so
 * the task passes whenever the call returns.
 */
using BlackBox.Core.Services;
using BlackBox.Core.AppSettings;
using Durian;
using Durian.Interop.TouchScreen;
using Durian.Interop.DrawTest;

namespace BlackBox.Core.Tasks
{
    public class StopWin7TouchScreenServiceTask : AbstractTask
    {
        public StopWin7TouchScreenServiceTask(string name, int runLimit) : base(name, runLimit)
        {
        }

        /// <summary>
        /// Executes the task and outputs data.
        /// </summary>
        protected override void Execute()
        {
            // Output task start to interface.
            RaiseStartEvent(StartOptions.None);

            // Stop Windows 7 touchscreen sevice
            Durian.Interop.TouchScreen.TouchScreenInterop.NW_Win7TouchScreenService(false, false);

            // Output task complete to interface.
            RaiseCompletedEvent(TaskResult.PASSED);
        }

        /// <summary>
        /// Aborts the task.
        /// </summary>
        public override void Abort()
        {
            // Abort only reports ABORTED and makes no native call.
            RaiseCompletedEvent(TaskResult.ABORTED);
        }


    }
}
