/*
 * Writes the current date into the touch-screen firmware's calibration-date setting and reports
 * the result when the device replies. Execute subscribes to SettingsReceived before sending the
 * request, so the reply reaches OnSettingsReceived, and every exit path (send failure, reply,
 * Abort) unsubscribes before raising completion.
 */
using System;
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    public class ReworkDateTask : AbstractTask
    {
        public ReworkDateTask(string name, int runLimit) : base(name, runLimit)
        {

        }

        protected override void Execute()
        {
            // 이벤트 발생 : 작업 시작
            RaiseStartEvent(-1);

            // 펌웨어의 일자를 갱신한다.
            Device.SettingsReceived += OnSettingsReceived;
            {
                // Formats the date as eight digits, year then month then day, and parses the
                // result as a number; the largest possible value, 99991231, fits in a uint.
                uint yymmdd = uint.Parse((DateTime.Now.ToString("yyyyMMdd")));
                // The handler is attached before this call so a quick reply is not missed; a false
                // return means no reply is expected, so the handler is removed and the task fails
                // at once.
                if (!TouchScreenInterop.NW_SetSetting32(
                        Device.Id,
                        false,
                        ParentNode.NN_DEVICE_INFO,
                        ChildNode.NN_DEVICE_INFO_SET_CALIB_DATE,
                        yymmdd))
                {
                    Device.SettingsReceived -= OnSettingsReceived;
                    // 이벤트 발생 : 작업 완료, 실패
                    RaiseCompletedEvent(TaskResult.FAILED, null);
                }
            }
        }

        void OnSettingsReceived(IDevice sender, bool driver, uint p_eError)
        {
            // Unsubscribing first lets a single reply complete the task.
            Device.SettingsReceived -= OnSettingsReceived;

            // Any nonzero code counts as failure, and the code is put in the message.
            if (p_eError == (uint)SettingError.NN_ERROR_NO_ERROR)
            {
                // 이벤트 발생 : 작업 완료, 성공
                RaiseCompletedEvent(TaskResult.PASSED, null);
            }
            else
            {
                // 이벤트 발생 : 작업 완료, 실패
                RaiseCompletedEvent(TaskResult.FAILED, string.Format("Error {0}", p_eError));
            }
        }

        public override void Abort()
        {
            // Removing the handler stops a late reply from raising a second completion after the
            // abort.
            Device.SettingsReceived -= OnSettingsReceived;

            // 이벤트 발생 : 작업 완료, 취소
            RaiseCompletedEvent(TaskResult.ABORTED, null);
        }
    }
}
