using System.Collections.Generic;
using BlackBox.Core.SigmaSure;

namespace BlackBox.Core.Tasks
{
    #region public class ExecutionContext
    /// <summary>
    /// The state shared by the tasks, devices and services of one execution environment: a bag of
    /// named values (device, model, logger, package, numbers read from the unit ...) and a few
    /// typed values. The worker thread, native callback threads and the UI thread all use it, so
    /// every access to the bag is locked.
    /// </summary>
    public class ExecutionContext
    {
        private readonly object sync = new object();
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>
        /// Gets the value stored under the key, or null when there is none; setting adds or
        /// replaces it.
        /// </summary>
        public object this[string key]
        {
            get
            {
                lock (sync)
                {
                    object value;
                    return values.TryGetValue(key, out value) ? value : null;
                }
            }
            set
            {
                lock (sync)
                {
                    values[key] = value;
                }
            }
        }

        /// <summary>
        /// Removes the value stored under the key, if any.
        /// </summary>
        public bool Remove(string key)
        {
            lock (sync)
            {
                return values.Remove(key);
            }
        }

        /// <summary>
        /// Whether the selected model writes an XML unit report.
        /// </summary>
        public bool IsSigmaSure { get; set; }

        public string SigmaSureCategory { get; set; }

        /// <summary>
        /// The unit report of the running unit; null unless report mode is on.
        /// </summary>
        public SigmaSureReport SigmaReport { get; set; }

        /// <summary>
        /// The cameras fitted to the unit, one bit per camera, as scanned from its barcode; 0 means
        /// all cameras.
        /// </summary>
        public byte CamMask { get; set; }

        /// <summary>
        /// The devices found by the device enumeration that are still to be tested.
        /// </summary>
        public List<IDevice> DeviceList { get; set; } = new List<IDevice>();
    }
    #endregion
}
