/*
 * Turns on the Windows 7 touch-screen service through one native interop call that passes true for
 * both flags, then reports PASSED. Nothing is returned or checked from that call, so the task
 * passes whenever the call returns.
 */
using BlackBox.Core.Services;
using BlackBox.Core.AppSettings;
using Durian;
using Durian.Interop.TouchScreen;
using Durian.Interop.DrawTest;

namespace BlackBox.Core.Tasks
{
    public class StartWin7TouchScreenServiceTask : AbstractTask
    {
        public StartWin7TouchScreenServiceTask(string name, int runLimit) : base(name, runLimit)
        {
        }

        /// <summary>
        /// Executes the task and outputs data.
        /// </summary>
        protected override void Execute()
        {
            // Output task start to interface.
            RaiseStartEvent(StartOptions.None);

            // Start Windows 7 touchscreen sevice
            Durian.Interop.TouchScreen.TouchScreenInterop.NW_Win7TouchScreenService(true, true);                

            // Output task complete to interface.
            RaiseCompletedEvent(TaskResult.PASSED);
        }

        /// <summary>
        /// Aborts the task.
        /// </summary>
        public override void Abort()
        {
            // Abort does no native work here; it only reports the ABORTED result.
            RaiseCompletedEvent(TaskResult.ABORTED);
        }


    }
}
