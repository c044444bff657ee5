/*
 * Runs the native aperture calibration on the current device. Execute starts the module with this
 * task's own progress, sliding-direction and completion handlers. The first two pass each report
 * on to OnProgressCallback and OnSlidingDirectionCallback, which the panel subscribes to while the
 * task is shown; the completion handler reports the result. Abort only asks the module to end;
 * the outcome still arrives through the completion handler.
 */
using System;
using Durian.Interop;
using Durian.Interop.Aperture;

namespace BlackBox.Core.Tasks
{
    public class ApertureTask : AbstractTask
    {
        /// <summary>
        /// Receives the module's progress reports: state, sample limit and samples taken.
        /// </summary>
        public ApertureProgressCallback OnProgressCallback;

        /// <summary>
        /// Receives the module's hints on which way the operator must slide the target.
        /// </summary>
        public ApertureSlidingDirectionCallback OnSlidingDirectionCallback;

        /// <summary>
        /// The delegate fields keep references to the handlers handed to native code for as long
        /// as the module may call them.
        /// </summary>
        private ApertureProgressCallback progressCallback;
        private ApertureSlidingDirectionCallback slidingDirectionCallback;
        private CompleteCallback completeCallback;

        public ApertureTask(string name, int runLimit)
            : base(name, runLimit)
        {
        }

        protected override void Execute()
        {
            progressCallback = OnProgress;
            slidingDirectionCallback = OnSlidingDirection;
            completeCallback = OnComplete;

            RaiseStartEvent(-1);

            if (ApertureInterop.NWAperture_Start(Device.Id, progressCallback, slidingDirectionCallback, completeCallback))
            {
                Logger.Log("ApertureTask - Module started.");
            }
            else
            {
                RaiseCompletedEvent(TaskResult.FAILED, "Aperture calibration failed to start");
            }
        }

        public override void Abort()
        {
            Logger.Log("ApertureTask - Aborted.");
            ApertureInterop.NWAperture_End(Device.Id);
        }

        private void OnProgress(uint deviceId, ApertureState state, uint sampleLimit, uint sampleCount)
        {
            ApertureProgressCallback handler = OnProgressCallback;
            if (handler != null)
            {
                handler(deviceId, state, sampleLimit, sampleCount);
            }
        }

        private void OnSlidingDirection(uint deviceId, ApertureState state, bool moveLeft, bool moveRight)
        {
            ApertureSlidingDirectionCallback handler = OnSlidingDirectionCallback;
            if (handler != null)
            {
                handler(deviceId, state, moveLeft, moveRight);
            }
        }

        private void OnComplete(uint deviceId, uint eError, Durian.Interop.TouchScreen.DurianParam[] errorBuffer, uint errorBufferSize)
        {
            // Completion callbacks for other device ids are ignored.
            if (deviceId != Device.Id)
            {
                return;
            }
            Logger.Log("ApertureTask - Module complete.");
            if (eError == 0)
            {
                RaiseCompletedEvent(TaskResult.PASSED);
            }
            else if (eError == (uint)TouchScreenError.TS_ABORTED)
            {
                RaiseCompletedEvent(TaskResult.ABORTED);
            }
            else
            {
                RaiseCompletedEvent(TaskResult.FAILED, "Aperture calibration Error " + Convert.ToString(eError) +
                                    TaskCommon.CreateErrorCode(errorBuffer, errorBufferSize));
            }
        }
    }
}
