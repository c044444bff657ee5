/*
 * Checks the device's flash checksum through the interop library, and passes or fails the task on
 * the match flag that the callback reports.
 */
using System;
using System.Runtime.InteropServices;
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    public class ChecksumTask : AbstractTask
    {
        /// <summary>
        /// Held in a field so that the delegate given to native code stays reachable until the
        /// callback arrives.
        /// </summary>
        private ChecksumCallback OnChecksumCallback;

        public ChecksumTask(String name, Int32 runLimit)
            : base(name, runLimit)
        {
        }

        protected override void Execute()
        {
            RaiseStartEvent(-1);
            OnChecksumCallback += OnChecksum;
            TouchScreenInterop.NW_CheckFlashChecksumCallback(Device.Id, OnChecksumCallback);
        }

        /// <summary>
        /// The match flag is marshalled as a one-byte native boolean. Callbacks for other devices
        /// are ignored, and the first callback for this device detaches the handler.
        /// </summary>
        private void OnChecksum(UInt32 deviceId, [MarshalAs(UnmanagedType.I1)] Boolean p_bMatch, ref Checksum checksum)
        {
            if (deviceId != Device.Id) return;
            OnChecksumCallback -= OnChecksum;

            if (p_bMatch == true)
            {
                RaiseCompletedEvent(TaskResult.PASSED, null);
            }
            else
            {
                RaiseCompletedEvent(TaskResult.FAILED, null);
            }
        }
    }
}
