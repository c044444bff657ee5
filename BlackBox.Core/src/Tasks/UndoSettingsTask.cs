/*
 * Reverts all changed settings of the device held in the context, then reports the task as passed.
 */
namespace BlackBox.Core.Tasks
{
    public class UndoSettingsTask : AbstractTask
    {
        public UndoSettingsTask(string name, int runLimit) : base(name, runLimit) { }

        protected override void Execute()
        {
            RaiseStartEvent(-1);
            IDevice device = Context["device"] as IDevice;
            device.Settings.UndoAll();
            RaiseCompletedEvent(TaskResult.PASSED, null);
        }
    }
}
