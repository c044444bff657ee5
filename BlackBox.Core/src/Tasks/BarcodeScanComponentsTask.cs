/*
 * Checks the barcodes of a unit's components: up to three component labels (C1, C2, C3) and the
 * DSP board label. Execute loads the settings, named after the task, which say which labels must
 * be scanned and the pattern each must match, and then waits. The panel reads the flags, checks
 * each scan with IsBarcodeValid, which logs every valid barcode, and calls
 * CheckBarcodeProcessCompleted once every required label has passed.
 */
using System;
using System.Text.RegularExpressions;

namespace BlackBox.Core.Tasks
{
    public class BarcodeScanComponentsTask : AbstractTask
    {
        /// <summary>
        /// The labels this task checks.
        /// </summary>
        public enum BarcodeTypes
        {
            c1,
            c2,
            c3,
            dsp
        }

        private BarcodeScanComponentsSettings settings;
        private string name;

        public BarcodeScanComponentsTask(string name, int runLimit)
            : base(name, runLimit)
        {
            this.name = name.Replace(" ", "");
        }

        public bool c1CheckRequired { get { return settings.c1CheckRequired; } }

        public bool c2CheckRequired { get { return settings.c2CheckRequired; } }

        public bool c3CheckRequired { get { return settings.c3CheckRequired; } }

        public bool dspCheckRequired { get { return settings.dspCheckRequired; } }

        /// <summary>
        /// Loads the settings before the start event, so the panel can read the flags when it is
        /// shown.
        /// </summary>
        protected override void Execute()
        {
            // An empty pattern matches every barcode.
            settings = new BarcodeScanComponentsSettings();
            settings.sC1Regex = settings.sC2Regex = settings.sC3Regex = settings.sDSPRegex = string.Empty;
            settings = (BarcodeScanComponentsSettings)TaskCommon.UpdateSettingsFromFile(settings,
                (Context["model"] as Model).AppSettings, Logger, this.name);

            RaiseStartEvent(-1);
        }

        /// <summary>
        /// True if the barcode matches the pattern set for its type; a valid barcode is logged.
        /// </summary>
        public bool IsBarcodeValid(string barcode, BarcodeTypes type)
        {
            string pattern = type == BarcodeTypes.c1 ? settings.sC1Regex
                : type == BarcodeTypes.c2 ? settings.sC2Regex
                : type == BarcodeTypes.c3 ? settings.sC3Regex
                : settings.sDSPRegex;
            if (!Regex.IsMatch(barcode, pattern, RegexOptions.IgnoreCase))
            {
                Logger.Log("BarcodeScanComponentsTask - Invalid {0} barcode : {1}", type, barcode);
                return false;
            }
            Logger.Log("BarcodeScanComponentsTask - Scanned {0} barcode : {1}", type, barcode);
            return true;
        }

        /// <summary>
        /// Called once every required barcode has passed.
        /// </summary>
        public void CheckBarcodeProcessCompleted()
        {
            RaiseCompletedEvent(TaskResult.PASSED, null);
        }

        private struct BarcodeScanComponentsSettings
        {
            public bool c1CheckRequired;
            public bool c2CheckRequired;
            public bool c3CheckRequired;
            public bool dspCheckRequired;
            public string sC1Regex;
            public string sC2Regex;
            public string sC3Regex;
            public string sDSPRegex;
        }
    }
}
