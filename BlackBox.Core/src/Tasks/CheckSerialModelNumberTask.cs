/*
 * Fails when the model number is not above zero or is at least UInt16.MaxValue. It also fails when
 * the serial number is not above zero or is at least UInt32.MaxValue. Otherwise it passes.
 */
using System;

namespace BlackBox.Core.Tasks
{
    public class CheckSerialModelNumberTask : AbstractTask
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">BlackBox Name Property</param>
        /// <param name="runLimit">BlackBox Run Limit Property</param>
        public CheckSerialModelNumberTask(string name, int runLimit) : base(name, runLimit) { }

        /// <summary>
        /// Required BlackBox Spawn Method
        /// </summary>
        protected override void Execute()
        {
            RaiseStartEvent();

            // The model is checked first, so when both numbers are out of range only the model
            // message is reported.
            if (Device.ModelNumber <= 0 || Device.ModelNumber >= UInt16.MaxValue)
            {
                RaiseCompletedEvent(TaskResult.FAILED, "ModelNumber is invalid.");
                return;
            }
            else if (Device.SerialNumber <= 0 || Device.SerialNumber >= UInt32.MaxValue)
            {
                RaiseCompletedEvent(TaskResult.FAILED, "SerialNumber is invalid.");
                return;
            }

            RaiseCompletedEvent(TaskResult.PASSED);
        }
    }
}
