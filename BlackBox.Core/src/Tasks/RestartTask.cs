/*
 * Restarts the device held in the context and follows it through removal, re-detection and
 * reconnection before passing. Execute sets the ExecutionEnvironment's restarting flag and
 * triggers the restart. DeviceRemoved makes the connection service listen again. DeviceAdded puts
 * the new device and its model into the context and connects to it. Connected clears the flag and
 * completes. Each handler detaches itself.
 */
using System.Collections.Generic;
using BlackBox.Core;

namespace BlackBox.Core.Tasks
{
    public class RestartTask : AbstractTask
    {
        private IConnectionService connectionService;
        /// <summary>
        /// Holds the device name from before the restart, so that on reconnection the task can tell
        /// whether a different device came back.
        /// </summary>
        private string strOrgDeviceName;

        public RestartTask(string name, int runLimit)
            : base(name, runLimit)
        {
        }

        protected override void Execute()
        {
            // Returns without effect while IsRunning is already true, so the handlers are not
            // attached a second time.
            if (IsRunning)
                return;

            connectionService = Context["connectionService"] as IConnectionService;
            connectionService.DeviceAdded += OnDeviceAdded;
            connectionService.DeviceRemoved += new DeviceChangeHandler(OnDeviceRemoved);
            
            RaiseStartEvent(-1);
            ExecutionEnvironment executionEnvironment = (Context["ExecutionEnvironment"] as ExecutionEnvironment);
            executionEnvironment.IsRestarting = true;            
            IDevice device = Context["device"] as IDevice;
            strOrgDeviceName = device.Name;
            device.Restart();
        }

        private void OnDeviceAdded(IDevice device)
        {
            connectionService.DeviceAdded -= new DeviceChangeHandler(OnDeviceAdded);
           
            Context["device"] = device;
            // Looks up the model by the new device name, treating a null name as the empty key; a
            // name that is not in the dictionary makes the indexer throw.
            Context["model"] = (Context["models"] as Dictionary<string, Model>)[device.Name ?? ""];
              
            device.Connected += OnConnected;

            ExecutionEnvironment executionEnvironment = Context["ExecutionEnvironment"] as ExecutionEnvironment;
            executionEnvironment.OnDeviceSelected(device);
            device.Connect();
        }

        private void OnDeviceRemoved(IDevice device)
        {
            connectionService.DeviceRemoved -= new DeviceChangeHandler(OnDeviceRemoved);
            connectionService.Listen();
        }

       private void OnConnected(IDevice device)
        {
            device.Connected -= OnConnected;
            connectionService.DeviceAdded -= new DeviceChangeHandler(OnDeviceAdded);

            ExecutionEnvironment executionEnvironment = (Context["ExecutionEnvironment"] as ExecutionEnvironment);
            executionEnvironment.IsRestarting = false;

            RaiseCompletedEvent(TaskResult.PASSED, null);

            // When a different device reconnected, the whole sequence runs again with the same
            // context, from StartTask if it is set and otherwise from Task.
            if (device.Name != strOrgDeviceName)
            {
                if (executionEnvironment.StartTask != null)
                    executionEnvironment.StartTask.Execute(Context);
                else
                    executionEnvironment.Task.Execute(Context);
            }
        }

        public override void Abort()
        {
            connectionService.DeviceAdded -= new DeviceChangeHandler(OnDeviceAdded);
            connectionService.DeviceRemoved -= new DeviceChangeHandler(OnDeviceRemoved);
            IDevice device = Context["device"] as IDevice;
            device.Connected -= OnConnected;
            ExecutionEnvironment executionEnvironment = (Context["ExecutionEnvironment"] as ExecutionEnvironment);
            executionEnvironment.IsRestarting = false;
            RaiseCompletedEvent(TaskResult.ABORTED, null);
        }
    }
}
