/*
 * Completes with PASSED about two seconds after starting, using a one-shot thread-pool timer
 * instead of blocking the calling thread.
 */
using System.Threading;
using BlackBox.Core;

namespace BlackBox.Core.Tasks
{
    public class PauseTask : AbstractTask
    {
        private Timer timer;

        public PauseTask(string name, int runLimit) : base(name, runLimit)
		{
        }
        
        protected override void Execute()
        {
            RaiseStartEvent(-1);
            StartTimer(2000);
        }

        private void StartTimer(int duetime)
        {
            timer = new Timer(TimerProc);
            timer.Change(duetime, Timeout.Infinite);
        }

        private void TimerProc(object state)
        {
            // The single-argument Timer constructor passes the timer itself as state, which makes
            // this cast valid and lets the timer dispose itself.
            Timer timer = (Timer)state;
            timer.Dispose();
            RaiseCompletedEvent(TaskResult.PASSED, null);                       
        }

        public override void Abort()
        {
            if (timer != null)
            {
                timer.Dispose();
            }
            base.Abort();
        }
    }
}
