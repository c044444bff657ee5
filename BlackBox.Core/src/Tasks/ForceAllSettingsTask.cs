/*
 * Asks the device to force all its settings and waits for its AllSettingsForced event to report
 * the result. Execute subscribes to the event and starts a timer that sends the force request at
 * once and again every 2000 ms. After two requests with no reply, the next tick fails the task as
 * timed out. The event handler, the timer callback and Abort all take syncRoot and check bFinish
 * first, so whichever ends the task first raises the only completion event and the others do
 * nothing.
 */
using System;
using System.Threading;

namespace BlackBox.Core.Tasks
{
    /// <summary>
    /// Description of ForceAllSettings.
    /// </summary>
    public class ForceAllSettingsTask : AbstractTask
    {
        /// <summary>
        /// Set by whichever path ends the task, so a later reply, tick or abort sees it and stops.
        /// </summary>
        bool bFinish = false;
        /// <summary>
        /// Counts the force requests sent; the third tick with no reply times out.
        /// </summary>
        UInt16 nRetry = 0;
        System.Threading.Timer timer;
        readonly object syncRoot = new object();
        
        public ForceAllSettingsTask(string name, int runLimit)
            : base(name, runLimit)
        {
            
        }

        protected override void Execute()
        {
            RaiseStartEvent(-1);
            bFinish = false;
            nRetry = 0;
            // Subscribe before the first request so that a fast reply is not missed.
            Device.AllSettingsForced += OnAllSettingsForced;
            StartForceAllSettings(2000);
        }

        public override void Abort()
        {
            lock (syncRoot)
            {
                if (bFinish)
                    return;
                bFinish = true;

                if (timer != null)
                {
                    timer.Change(Timeout.Infinite, Timeout.Infinite);
                    timer.Dispose();
                }

                Device.AllSettingsForced -= OnAllSettingsForced;
                RaiseCompletedEvent(TaskResult.ABORTED, null);
            }
        }

        private void OnAllSettingsForced(IDevice device, bool driver, UInt32 p_eError)
        {
            lock (syncRoot)
            {
                if (bFinish == false)
                {
                    bFinish = true;
                    device.AllSettingsForced -= OnAllSettingsForced;
                    // A zero error code passes; any other value fails with the code in the
                    // message.
                    if (p_eError == 0)
                        RaiseCompletedEvent(TaskResult.PASSED, null);
                    else
                        RaiseCompletedEvent(TaskResult.FAILED, String.Format("Error {0}", p_eError));
                }
            }
        }

        private void StartForceAllSettings(int period)
        {
            timer = new System.Threading.Timer(TimerProc);
            // Due time 0 sends the first request immediately; with period 2000 the requests go out
            // at 0 and 2000 ms, and the timeout fires at about 4000 ms.
            timer.Change(0, period);
        }
        // Called when the timer fires
        private void TimerProc(Object state)
        {
            IDevice device;
            lock (syncRoot)
            {
                device = Device;

                if (device != null && bFinish == false)
                {
                    // Retry 2 times to make sure all is well
                    if (nRetry < 2)
                    {
                        device.Settings.ForceAllSettings();
                        nRetry++;
                    }
                    // No response, time out
                    else
                    {
                        bFinish = true;
                        // A timer built without a state argument passes itself as state, so this
                        // disposes the same timer.
                        Timer t = (Timer)state;
                        t.Dispose();
                        device.AllSettingsForced -= OnAllSettingsForced;
                        RaiseCompletedEvent(TaskResult.FAILED, "Task has timed out");
                    }
                }
                else
                {
                    Timer t = (Timer)state;
                    t.Dispose();
                }
            }
        }
    }
}
