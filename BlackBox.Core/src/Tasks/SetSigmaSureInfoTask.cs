/*
 * Works out which test station this run belongs to and writes that station's name and GUID into
 * the report held in Context. Execute first gathers candidate station names, from settings or,
 * failing that, from the factory code in the device's smart barcode on 570 models. It then reads a
 * station ID saved in a text file under the user's Personal folder and passes at once if that ID
 * is a candidate. With no candidates it fails; otherwise it returns without completing, and
 * Continue saves a chosen ID to the file and completes the task. Execute must run before Continue,
 * because the factory flags it sets decide the attachments path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace BlackBox.Core.Tasks
{
    public enum ProgressState
    {
        TaskStart,
        TaskComplete,
        ResetBarcode,
        InvalidInput,
        ZeroDimensions,
        InvalidDimensions,
        SavedTriggerScope,
        ShowRemoveMessage
    }

    public class SetSigmaSureInfoTask : AbstractTask
    {
        private string name;
        private SetSigmaSureInfoTaskSettings settings;
        /// <summary>
        /// Set by Execute from the barcode factory code and read by RegisterSigmaSureSettings to
        /// pick FQNPath; when both stay false, FQNPath is left as it was.
        /// </summary>
        private bool isBelrolio = false;
        private bool isGalreZa = false;
        /// <summary>
        /// The trailing backslash matters, because the next field joins the file name by plain
        /// string concatenation, giving ...\SigmaSure\StationID.txt.
        /// </summary>
        private static readonly string SigmaSureInfoFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), @"JalreFen\SigmaSure\");
        private static readonly string SigmaSureInfoFile = SigmaSureInfoFilePath + @"StationID.txt";

        /// <summary>
        /// Candidate stations for each factory code; every entry in these three lists is a key in
        /// StationIDs, so RegisterSigmaSureSettings can look up any of them.
        /// </summary>
        private static readonly List<string> belrolioIDs = new List<string> { "SBM-SFT-01", "SBM-SFT-02", "SBM-SFT-03", "SBM-SFT-04" };
        private static readonly List<string> galreZaMexicoIDs = new List<string> { "SBM-SFT-05", "SBM-SFT-06", "SBM-SFT-07", "SBM-SFT-08" };
        private static readonly List<string> galreZaChinaIDs = new List<string> { "SBM-SFT-09", "SBM-SFT-10", "SBM-SFT-11", "SBM-SFT-12" };

        /// <summary>
        /// Maps a station name to the GUID written to the report; RegisterSigmaSureSettings uses
        /// the indexer, so a name missing here throws KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, string> StationIDs = new Dictionary<string, string>
        {
            {"SBM-MFT-01","04448732-74DB-41FA-BF8B-8A617ACEC392"},
            {"SBM-MFT-03","C4ED35D0-F665-4835-AA57-9D27B498C15B"},
            {"SBM-MFT-02","1059149E-6695-447B-A038-76CA52DE2068"},
            {"SBM-MFT-04","7281802A-B6AC-4A2D-BE6F-333D725ECBF8"},
            {"SBM-MFT-05","E77B4CFA-EF0D-401C-9DAB-00895BF9A147"},
            {"SBM-MFT-06","70F51B4D-D3A7-4AAC-ABFF-703D8434DE66"},
            {"SBM-SFT-01","B7804C39-D255-409B-92B3-74E9EAC84019"},
            {"SBM-SFT-02","C8AE7AAD-FAD4-4B33-8BFA-25591C34F362"},
            {"SBM-SFT-03","16428D5E-E4FA-4FDE-BFDF-DD76B626DEAC"},
            {"SBM-SFT-04","A3A6FF76-B651-49A3-BA00-264C9588638F"},
            {"SBM-SFT-05","7B438103-2C9A-4F5A-9471-498127AB685D"},
            {"SBM-SFT-06","4C7A274C-7303-479F-BFBD-B5110B4D4341"},
            {"SBM-SFT-07","CC412134-A90D-4EA6-A060-9B43DAAA0A08"},
            {"SBM-SFT-08","05F699B8-9468-43AA-A2B4-E1D61A7CD821"},
            {"SBM-SFT-09","17B245B6-C13E-4BDA-AB8B-0B78E715BD00"},
            {"SBM-SFT-10","C79BC1C3-4175-49A4-8D32-2081E0642C63"},
            {"SBM-SFT-11","5AAC0C79-004E-4B2C-AE2F-2DF39B57A3AA"},
            {"SBM-SFT-12","AEE9F208-6DD2-4E1C-A677-BB82F03B4D95"},
            {"SBM-PMFT-01","9E3AC376-49FB-44C1-8A64-2549532B03E7"},
            {"SBM-PMFT-02","FBC84E5B-74FA-47BD-A7DA-727DFFB0986E"},
            {"SB4-MFT-01","E79113D1-0AB7-40CB-8828-73DF16E88533"},
            {"SB4-MFT-02","5BAD5334-A699-40C4-8B7F-4C3051154951"},
            {"SB4-SETUP-01","6A326037-ACA4-4DEA-A574-D9E7737D6F4D"},
            {"SB4-SETUP-02","AA63747A-6E49-406A-89F4-2DDC85D6AC27"},
            {"SB4-SETUP-03","8369190D-F198-456D-9FE2-232E9940D167"},
            {"SB4-SETUP-04","700D0180-6BC2-48B5-B04B-3CA815866317"},
            {"SB4-OQC-01","2989EFE6-C8F1-4111-A7E6-A57A91782BFE"},
            {"SB4-IQC-01","6F1D4798-FFDF-4DF5-A3B7-2904A152C08F"},
            {"SB4-SFT-01","D2A98C91-D817-4465-9560-C6D07383C3CC"},
            {"SB4-SFT-02","90BDEF74-A3F3-4B87-BC11-416FE46ADB5B"},
            {"SB4-SFT-03","B1BE323A-80F5-4927-88EE-5FFE020513CD"},
            {"SB4-SFT-04","1B19925A-B8F3-4E57-8A5C-81F605396763"}
        }; 

        public SetSigmaSureInfoTask(string name, int runLimit) : base(name, runLimit)
        {
            // The space-free name is what UpdateSettings passes to
            // TaskCommon.UpdateSettingsFromFile.
            this.name = name.Replace(" ", "");
        }

        /// <summary>
        /// The candidate list that a saved station ID must appear in for Execute to pass straight
        /// away.
        /// </summary>
        private List<string> stationNames = new List<string>();
        public List<string> StationNames
        {
            get
            {
                return stationNames;
            }
        }

        protected override void Execute()
        {
            string smartBarcode;

            UpdateSettings();

            // Configured names take priority; the barcode lookup below runs only while the list is
            // still empty.
            if (settings.strStationNames != null)
            {
                foreach (string stationName in settings.strStationNames)
                {
                    stationNames.Add(stationName);
                }
            }

            if (stationNames.Count == 0)
            {
                BarcodeDecoder deviceDecoder = new BarcodeDecoder();
                deviceDecoder.OnLogging += (x) => { Logger.Log(x); };

                if (deviceDecoder.ConvertNWSerialToSmartBarcode(Device.SerialNumber, out smartBarcode))
                {
                    string factoryCode = "";
                    // Substring needs a model number string of at least three characters; other
                    // prefixes leave the list empty, so Execute fails at the unsupported-factory
                    // check.
                    if (Device.ModelNumber.ToString().Substring(0, 3) == "570") // Only check 570 models.
                    {
                        factoryCode = smartBarcode.Substring(0, 3);
                        // A barcode starting "G03", for example, selects galreZaChinaIDs and sets
                        // isGalreZa; an unknown code leaves both flags false and the list empty.
                        switch (factoryCode)
                        {
                            case "G01":
                                isGalreZa = true;
                                // The field now refers to the static list itself, not a copy.
                                stationNames = galreZaMexicoIDs;
                                break;
                            case "G03":
                                isGalreZa = true;
                                stationNames = galreZaChinaIDs;
                                break;
                            case "C02":
                                isBelrolio = true;
                                stationNames = belrolioIDs;
                                break;
                        }
                    }
                }
            }
            bool isKnown = false;
            string strID = "";
            if (File.Exists(SigmaSureInfoFile))
            {
                using (StreamReader streamReader = new StreamReader(SigmaSureInfoFile))
                {
                    // ReadToEnd keeps any trailing whitespace, so the match must be exact;
                    // Continue writes the ID with no newline, so a value saved there matches on
                    // the next run.
                    strID = streamReader.ReadToEnd();
                    isKnown = stationNames.Contains(strID);
                }
            }
            RaiseStartEvent(-1);
            if (isKnown)
            {
                RegisterSigmaSureSettings(strID);
                RaiseCompletedEvent(TaskResult.PASSED);
            }
            else
            {
                // When candidates exist but no saved ID matched, no completion is raised here; the
                // task completes only once Continue is called.
                if (stationNames.Count == 0)
                {
                    RaiseCompletedEvent(TaskResult.FAILED, "This factory is not supported");
                }
            }
        }

        /// <summary>
        /// stationID must be a key in StationIDs, or the lookup throws after the file has already
        /// been rewritten.
        /// </summary>
        public void Continue(string stationID)
        {
            CreateTextFileWithStationID(stationID);
            RegisterSigmaSureSettings(stationID);
            RaiseCompletedEvent(TaskResult.PASSED);
        }

        private void CreateTextFileWithStationID(string stationID)
        {
            // The old file is removed and a new one written, so the file only ever holds the
            // latest station ID.
            if (File.Exists(SigmaSureInfoFile))
            {
                File.Delete(SigmaSureInfoFile);
            }

            if (!Directory.Exists(SigmaSureInfoFilePath))
            {
                Directory.CreateDirectory(SigmaSureInfoFilePath);
            }
            
            using (FileStream fs = new FileStream(SigmaSureInfoFile, FileMode.Create))
            {
                using (StreamWriter writer = new StreamWriter(fs))
                {
                    writer.Write(stationID);
                }
            }
        }
        private void RegisterSigmaSureSettings(string stationID)
        {
            Context.SigmaReport.unitReport.Station.name = stationID;
            // Throws KeyNotFoundException when stationID is not in StationIDs.
            Context.SigmaReport.unitReport.Station.guid = StationIDs[stationID];
            // When the candidates came from settings, neither flag is set and FQNPath is not
            // changed.
            if (isBelrolio)
            {
                Context.SigmaReport.FQNPath = @"C:\camstar\ftproot\melvinor\Belrolio\attachments\";
            }
            else if (isGalreZa)
            {
                Context.SigmaReport.FQNPath = @"C:\camstar\ftproot\melvinor\GalreZaEMS\attachments\";
            }
        }

        private void UpdateSettings()
        {
            AppSettings.ApplicationSetting appSetting = (Context["model"] as Model).AppSettings;
            settings = new SetSigmaSureInfoTaskSettings();
            // The empty struct is passed in and the result cast back; strStationNames may still be
            // null, which Execute checks before copying the names.
            settings = (SetSigmaSureInfoTaskSettings)TaskCommon.UpdateSettingsFromFile(settings, appSetting, Logger, this.name);
        }

        private struct SetSigmaSureInfoTaskSettings
        {
            public string[] strStationNames;
        }
    }
}
