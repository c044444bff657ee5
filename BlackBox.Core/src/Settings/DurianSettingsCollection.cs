/*
 * Mirrors a touch-screen device's settings tree in memory. Load walks every parent and child node
 * of the device's non-driver and driver trees through the native interop. It wraps each existing
 * node in a DurianSetting, keys it by a DurianSettingId and by name, then raises SettingsLoaded
 * once per tree. The indexers, enumerator, Update and IsLoaded read those two maps. The bulk
 * operations (refresh, commit, undo, defaults, checksum, file load and save) only pass the device
 * id to native calls and leave the maps untouched. The loading flag makes Load non-reentrant and
 * makes Update and IsLoaded stand aside while the maps are rebuilt.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using BlackBox.Core.Services;
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Settings
{
    public class DurianSettingsCollection : ISettingsCollection, IEnumerable<ISetting>
    {
        public event SettingHandler SettingsLoaded;

        private readonly DurianDevice device;
        private readonly ILogService logger;
        /// <summary>
        /// Primary index. Its key is built from the parent and child ids the native call returns,
        /// so lookups must rebuild an equal id from this device's id.
        /// </summary>
        private Dictionary<DurianSettingId, DurianSetting> settings;
        /// <summary>
        /// Maps a setting name to its id, ignoring case (see constructor). It holds ids rather than
        /// settings, so name lookups still go through the primary map.
        /// </summary>
        private Dictionary<string, DurianSettingId> settingIdMap;
        /// <summary>
        /// True only while Load is rebuilding the maps. It makes a second Load return at once,
        /// makes Update skip and makes IsLoaded report false.
        /// </summary>
        private bool loading;

        /// <summary>
        /// Returns null for an unknown id instead of throwing, so callers must null-check.
        /// </summary>
        public DurianSetting this[DurianSettingId id]
        {
            get
            {
                if (!settings.ContainsKey(id))
                {
                    return null;
                }
                
                return settings[id];
            }
        }

        public DurianSetting this[bool driver, ParentNode parentId, ChildNode childId]
        {
            get
            {
                // The device part of the key is always this collection's device, so only settings
                // of this device can match.
                DurianSettingId id = new DurianSettingId(device.Id, driver, parentId, childId);

                if (!settings.ContainsKey(id))
                {
                    return null;
                }

                return settings[id];
            }
        }

        public DurianSetting this[bool driver, uint parentId, uint childId]
        {
            get
            {
                // Casts the raw numbers to the enum types without validation. A number with no
                // defined member just builds an id that isn't found and yields null.
                return this[driver, (ParentNode)parentId, (ChildNode)childId];
            }
        }

        public DurianSetting this[string name]
        {
            get
            {
                if (settingIdMap.ContainsKey(name))
                {
                    DurianSettingId id = settingIdMap[name];
                    // Rebuilds the id from its parts rather than indexing with the stored one, so
                    // the lookup uses this device's id.
                    return this[id.isDriver, id.parentId, id.childId];
                }

                return null;
            }
        }

        ISetting ISettingsCollection.this[string name]
        {
            get { return this[name]; }
        }

        internal DurianSettingsCollection(DurianDevice device, ILogService logger)
        {
            this.device = device;
            this.logger = logger;
            this.settings = new Dictionary<DurianSettingId, DurianSetting>();
            // Names compare ignoring case, so "Gain" and "gain" address the same entry.
            this.settingIdMap = new Dictionary<string, DurianSettingId>(StringComparer.InvariantCultureIgnoreCase);
        }

        public void Load()
        {
            if (!loading)
            {
                loading = true;

                // Fresh maps rather than the previous contents, so nodes the device no longer
                // reports don't survive a reload.
                settings = new Dictionary<DurianSettingId, DurianSetting>();
                settingIdMap = new Dictionary<string, DurianSettingId>(StringComparer.InvariantCultureIgnoreCase);
                // Non-driver tree first, then driver. If both trees hold a setting with the same
                // name, the driver one is stored last and takes the name entry, while both stay
                // reachable by id.
                Load(false);
                Load(true);
                logger.Log("DurianSettingsCollection - Settings loaded.");
                // Cleared before the events fire, so handlers already see IsLoaded as true (when
                // any setting was found) and Update is no longer skipped.
                loading = false;
                // Fired once per tree, with the device as sender and error 0 in both cases.
                RaiseSettingsLoaded(false, 0u);
                RaiseSettingsLoaded(true, 0u);
            }
        }

        private void RaiseSettingsLoaded(bool driver, uint error)
        {
            SettingHandler handler = SettingsLoaded;
            if (handler != null)
            {
                handler(device, driver, error);
            }
        }

        private void Load(bool driver)
        {
            // Number of parent nodes in the chosen tree. Zero leaves that tree empty.
            uint nb = TouchScreenInterop.NW_GetNumberOfParentSettingsNodes(device.Id, driver);
            
            for (uint parentId = 0; parentId < nb; parentId++)
            {
                uint nbChild = TouchScreenInterop.NW_GetNumberOfChildSettingsNodes(device.Id, driver, parentId);

                for (UInt32 childId = 0; childId < nbChild; childId++)
                {
                    ParentNode parent;
                    // Name buffers of 256 characters. Their capacity is passed alongside so the
                    // native side knows how much it may write.
                    StringBuilder strParent = new StringBuilder(256);
                    ChildNode child;
                    StringBuilder strChild = new StringBuilder(256);
                    TypeSpec type;
                    MemLocation memLoc;
                    byte flags;

                    bool exist = TouchScreenInterop.NW_GetSettingsNode(device.Id, driver, parentId, childId,
                        out parent, strParent, (uint)strParent.Capacity, out child, strChild, (uint)strChild.Capacity,
                        out type, out memLoc, out flags);
                    // Index pairs for which the native call reports no node are skipped, so gaps
                    // in the numbering are allowed.
                    if (exist)
                    {
                        DurianSetting setting = new DurianSetting(device, logger, driver,
                            parent, strParent.ToString(), child, strChild.ToString(), type, memLoc, flags);
                        // Keyed by the parent and child the call returned, not by the loop
                        // counters. A later node returning the same pair replaces the earlier one.
                        DurianSettingId id = new DurianSettingId(device.Id, driver, parent, child);
                        settings[id] = setting;

                        // For duplicate names the last setting stored wins, with names compared
                        // ignoring case.
                        settingIdMap[setting.Name] = id;

                        // Each new setting is read once at creation: current value, then ROM
                        // value, then history.
                        setting.Update();
                        setting.UpdateRom();
                        setting.UpdateHistory();
                    }
                }
            }
        }

        public void Update()
        {
            // Does nothing mid-load; Load already refreshes each setting as it creates it.
            if (!loading)
            {
                foreach (DurianSetting setting in settings.Values)
                {
                    setting.Update();
                    setting.UpdateRom();
                    setting.UpdateHistory();
                }
            }
        }

        public IEnumerator<ISetting> GetEnumerator()
        {
            // Wraps the value enumerator so DurianSetting items come out as ISetting. Order
            // follows the dictionary.
            return VarianceWorkaround.Convert<DurianSetting, ISetting>(settings.Values.GetEnumerator());
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return settings.Values.GetEnumerator();
        }

        public void RefreshAll()
        {
            logger.Log("DurianSettingsCollection - Refreshing settings.");

            // Passes false and then true, covering both trees. This method doesn't call Update, so
            // cached values in the settings change only when Update or Load runs.
            TouchScreenInterop.NW_ReadSettings(device.Id, false);
            TouchScreenInterop.NW_ReadSettings(device.Id, true);
        }

        public void CommitAll()
        {
            logger.Log("DurianSettingsCollection - Committing device settings.");
            // Unlike RefreshAll, this call and the undo and default calls below pass only false.
            TouchScreenInterop.NW_CommitSettings(device.Id, false);
        }

        public void ForceAllSettings()
        {
            logger.Log("DurianSettingsCollection - Force ROM only settings to be written.");
            TouchScreenInterop.NW_ForceAllSettings(device.Id);
        }

        public void UndoAll()
        {
            logger.Log("DurianSettingsCollection - Undoing device settings.");
            TouchScreenInterop.NW_UndoAllSettings(device.Id, false);
        }

        public void UndoROMOnlySettings()
        {
            logger.Log("DurianSettingsCollection - Undoing ROM only settings.");
            TouchScreenInterop.NW_UndoROMOnlySettings(device.Id, false);
        }

        public void CommitAllDefaults()
        {
            logger.Log("DurianSettingsCollection - Committing default device settings.");
            TouchScreenInterop.NW_CommitDefaultSettings(device.Id, false);
        }

        public void RestoreAllDefaults()
        {
            logger.Log("DurianSettingsCollection - Restoring default device settings.");
            TouchScreenInterop.NW_RestoreDefaultSettings(device.Id, false);
        }

        public void CheckFlashChecksum()
        {
            logger.Log("DurianSettingsCollection - checking flash checksum.");
            bool bChecksumsMatch = false;
            Checksum result = new Checksum();
            // Both values are filled by the native call. The outcome is only logged, never
            // returned or thrown.
            TouchScreenInterop.NW_CheckFlashChecksum(device.Id, ref bChecksumsMatch, ref result);
            if (bChecksumsMatch)
            {
                logger.Log("DurianSettingsCollection - Checksums match RAM {0} ROM {1}.", result.nRAMChecksum, result.nROMChecksum);
            }
            else
            {
                // Each pair is the calculated checksum against the stored one, for RAM and then
                // ROM.
                logger.Log("DurianSettingsCollection - Checksums don't match RAM {0} != {1} ROM {2} != {3}.", result.nCalcRAMChecksum, result.nRAMChecksum, result.nCalcROMChecksum, result.nROMChecksum);
            }
        }

        public void Restart()
        {
            logger.Log("DurianSettingsCollection - Restart device.");
        }

        public void LoadFile(string file)
        {
            // The extension match ignores case, and anything not ending in .xml or .easyTree goes
            // to the plain loader. The in-memory maps aren't reloaded here.
            if (file.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            {
                TouchScreenInterop.NW_LoadSettingsXML(device.Id, file);
            }
            else if (file.EndsWith(".easyTree", StringComparison.OrdinalIgnoreCase))
            {
                TouchScreenInterop.NW_LoadSettingsEasyTreeXML(device.Id, file);
            }
            else
            {
                TouchScreenInterop.NW_LoadSettings(device.Id, file);
            }
        }

        public void SaveFile(string file)
        {
            // Same extension rules as LoadFile; the two non-XML savers are passed false.
            if (file.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            {
                TouchScreenInterop.NW_SaveSettingsXML(device.Id, file);
            }
            else if (file.EndsWith(".easyTree", StringComparison.OrdinalIgnoreCase))
            {
                TouchScreenInterop.NW_SaveSettingsEasyTreeXML(device.Id, false, file);
            }
            else
            {
                TouchScreenInterop.NW_SaveSettings(device.Id, false, file);
            }
        }

        public bool IsLoaded
        {
            // False before the first Load, while a Load is running, and when the device reported
            // no settings at all.
            get { return settings.Count > 0 && !loading; }
        }
    }
}
