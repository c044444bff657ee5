/*
 * Wraps one touch-screen setting reached through TouchScreenInterop and caches its RAM value, ROM
 * value and write history as boxed objects. The constructor stores the ids and reads all three at
 * once. Update, UpdateRom and UpdateHistory each refresh one cache by switching on the setting's
 * type and calling the interop function for that width. Set and Undo write to the device but do
 * not refresh the caches, so callers must call Update to see the new value. DurianSettingId
 * resolves parent and child ids through NW_TranslateSetting.
 */
using System;
using System.Collections.Generic;
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Settings
{
    /// <summary>
    /// Represents a Durian TouchScreen device setting.
    /// </summary>
    public class DurianSetting : ISetting
    {
        /// <summary>
        /// Its Id is passed to every interop call, together with Driver, parentId and childId.
        /// </summary>
        private readonly DurianDevice device;
        private readonly Services.ILogService logger;

        /// <summary>
        /// Selects the driver or the device copy of the setting in each interop call, and sets the
        /// "Driver" or "Device" prefix of Name.
        /// </summary>
        public readonly bool Driver;
        private readonly ParentNode parentId;
        private readonly ChildNode childId;
        public readonly string ParentName;
        public readonly string ChildName;
        private readonly TypeSpec typeSpec;
        private readonly MemLocation memLocation;
        /// <summary>
        /// Widened from the constructor's byte, so it is at most 255; it bounds the history loop
        /// and is the base for WritesRemaining.
        /// </summary>
        public readonly uint nWriteCount;

        /// <summary>
        /// Boxed as the CLR type that matches typeSpec (byte, sbyte, ushort, short, uint, int,
        /// float) or as PixMapValue or SequenceStepValue; it stays null for a typeSpec the switch
        /// does not handle.
        /// </summary>
        private object value;
        /// <summary>
        /// Null for RAM-only settings, which Undo relies on to skip them.
        /// </summary>
        private object romValue;
        /// <summary>
        /// Always assigned a list by UpdateHistory, which the constructor calls, so History and
        /// WritesRemaining never see null.
        /// </summary>
        private List<object> history;

        /// <summary>
        /// Raised only at the end of Update; it cannot fire during construction, because no handler
        /// can be attached before the constructor returns.
        /// </summary>
        public event SettingUpdate SettingUpdate;

        #region public methods
        /// <summary>
        /// Constructs a new DurianSetting given a device and setting Id.
        /// </summary>
        /// <param name="device">Device to which the setting belongs.</param>
        /// <param name="logger">Log service.</param>
        /// <param name="driver">Flag indicating whether the setting belong is a driver setting.</param>
        /// <param name="parentId">Parent Id of the setting.</param>
        /// <param name="parentName">Parent name of the setting.</param>
        /// <param name="childId">Child Id of the setting.</param>
        /// <param name="childName">Child name of the setting.</param>
        /// <param name="typeSpec">Type of the setting.</param>
        /// <param name="memLocation">Location of the current value of the setting in memory.</param>
        /// <param name="p_nWriteCount">Number of times the setting can be written.</param>
        public DurianSetting(DurianDevice device, Services.ILogService logger,
            bool driver, ParentNode parentId, string parentName, ChildNode childId,
            string childName, TypeSpec typeSpec, MemLocation memLocation, byte p_nWriteCount)
        {
            this.device = device;
            this.logger = logger;
            this.Driver = driver;
            this.parentId = parentId;
            this.ParentName = parentName;
            this.childId = childId;
            this.ChildName = childName;
            this.typeSpec = typeSpec;
            this.memLocation = memLocation;
            this.nWriteCount = p_nWriteCount;

            // All three caches are filled before the object is handed out; Value, RomValue and
            // History read these fields directly.
            Update();
            UpdateRom();
            UpdateHistory();
        }

        /// <summary>
        /// Refreshes the setting's RAM value.
        /// </summary>
        public void Update()
        {
            // Signed and unsigned types share one interop name per width, and the type of the out
            // variable selects the overload, so the value keeps its sign.
            switch (typeSpec)
            {
                case TypeSpec.eUint8:
                    byte newValueUint8;
                    TouchScreenInterop.NW_GetSetting8(device.Id, Driver, parentId, childId, out newValueUint8);
                    value = newValueUint8;
                    break;
                case TypeSpec.eInt8:
                    sbyte newValueInt8;
                    TouchScreenInterop.NW_GetSetting8(device.Id, Driver, parentId, childId, out newValueInt8);
                    value = newValueInt8;
                    break;
                case TypeSpec.eUint16:
                    ushort newValueUint16;
                    TouchScreenInterop.NW_GetSetting16(device.Id, Driver, parentId, childId, out newValueUint16);
                    value = newValueUint16;
                    break;
                case TypeSpec.eInt16:
                    short newValueInt16;
                    TouchScreenInterop.NW_GetSetting16(device.Id, Driver, parentId, childId, out newValueInt16);
                    value = newValueInt16;
                    break;
                case TypeSpec.eUint32:
                    uint newValueUint32;
                    TouchScreenInterop.NW_GetSetting32(device.Id, Driver, parentId, childId, out newValueUint32);
                    value = newValueUint32;
                    break;
                case TypeSpec.eInt32:
                    int newValueInt32;
                    TouchScreenInterop.NW_GetSetting32(device.Id, Driver, parentId, childId, out newValueInt32);
                    value = newValueInt32;
                    break;
                case TypeSpec.eFloat32:
                    float newValueFloat32;
                    TouchScreenInterop.NW_GetSettingF(device.Id, Driver, parentId, childId, out newValueFloat32);
                    value = newValueFloat32;
                    break;
                case TypeSpec.eBinPixMap:
                    byte[] newValueHasPixMap = new byte[14];                      // char array to small throws exception
                    // The buffer length is passed by ref to the interop call, but PixMapValue is
                    // built from the whole 14-byte buffer whatever length comes back.
                    uint nNewValueLengthHasPixMap = (uint)newValueHasPixMap.Length;
                    TouchScreenInterop.NW_GetSettingAndSize(device.Id, Driver, parentId, childId, newValueHasPixMap, ref nNewValueLengthHasPixMap);
                    value = new PixMapValue(newValueHasPixMap);
                    break;
                case TypeSpec.eBinSequenceStep:
                    byte[] newValueHasSequencstStep = new byte[9];        // char array to small throws exception
                    uint nNewValueLengthHasSequenceStep = (uint)newValueHasSequencstStep.Length;
                    // Same pattern with a 9-byte buffer for a sequence step.
                    TouchScreenInterop.NW_GetSettingAndSize(device.Id, Driver, parentId, childId, newValueHasSequencstStep, ref nNewValueLengthHasSequenceStep);
                    value = new SequenceStepValue(newValueHasSequencstStep);
                    break;
            }

            // Raised after value is assigned, so handlers that read Value get the new reading.
            if (this.SettingUpdate != null)
            {
                this.SettingUpdate(this);
            }
        }

        /// <summary>
        /// Refreshes the setting's ROM value.
        /// </summary>
        public void UpdateRom()
        {
            // Only ROM and Both setting have a ROM value.
            if (memLocation == MemLocation.eRom || memLocation == MemLocation.eBoth)
            {
                // Mirrors Update but calls the ROM read functions; the binary types use
                // NW_GetSettingROM instead of NW_GetSettingAndSize.
                switch (typeSpec)
                {
                    case TypeSpec.eUint8:
                        byte newValueUint8;
                        TouchScreenInterop.NW_GetSettingROM8(device.Id, Driver, parentId, childId, out newValueUint8);
                        romValue = newValueUint8;
                        break;
                    case TypeSpec.eInt8:
                        sbyte newValueInt8;
                        TouchScreenInterop.NW_GetSettingROM8(device.Id, Driver, parentId, childId, out newValueInt8);
                        romValue = newValueInt8;
                        break;
                    case TypeSpec.eUint16:
                        ushort newValueUint16;
                        TouchScreenInterop.NW_GetSettingROM16(device.Id, Driver, parentId, childId, out newValueUint16);
                        romValue = newValueUint16;
                        break;
                    case TypeSpec.eInt16:
                        short newValueInt16;
                        TouchScreenInterop.NW_GetSettingROM16(device.Id, Driver, parentId, childId, out newValueInt16);
                        romValue = newValueInt16;
                        break;
                    case TypeSpec.eUint32:
                        uint newValueUint32;
                        TouchScreenInterop.NW_GetSettingROM32(device.Id, Driver, parentId, childId, out newValueUint32);
                        romValue = newValueUint32;
                        break;
                    case TypeSpec.eInt32:
                        int newValueInt32;
                        TouchScreenInterop.NW_GetSettingROM32(device.Id, Driver, parentId, childId, out newValueInt32);
                        romValue = newValueInt32;
                        break;
                    case TypeSpec.eFloat32:
                        float newValueFloat32;
                        TouchScreenInterop.NW_GetSettingROMF(device.Id, Driver, parentId, childId, out newValueFloat32);
                        romValue = newValueFloat32;
                        break;
                    case TypeSpec.eBinPixMap:
                        byte[] newValueHasPixMap = new byte[14];                      // char array to small throws exception
                        uint nNewValueLengthHasPixMap = (uint)newValueHasPixMap.Length;
                        TouchScreenInterop.NW_GetSettingROM(device.Id, Driver, parentId, childId, newValueHasPixMap, ref nNewValueLengthHasPixMap);
                        romValue = new PixMapValue(newValueHasPixMap);
                        break;
                    case TypeSpec.eBinSequenceStep:
                        byte[] newValueHasSequencstStep = new byte[9];        // char array to small throws exception
                        uint nNewValueLengthHasSequenceStep = (uint)newValueHasSequencstStep.Length;
                        TouchScreenInterop.NW_GetSettingROM(device.Id, Driver, parentId, childId, newValueHasSequencstStep, ref nNewValueLengthHasSequenceStep);
                        romValue = new SequenceStepValue(newValueHasSequencstStep);
                        break;
                }
            }
            else
            {
                // RAM setting have no ROM values.
                romValue = null;
            }
        }

        /// <summary>
        /// Refreshes the setting's history list.
        /// </summary>
        public void UpdateHistory()
        {
            // Only ROM settings have a history.
            if (memLocation == MemLocation.eRom || memLocation == MemLocation.eBoth)
            {
                // A fresh list replaces the old one, so repeated refreshes do not pile up entries.
                history = new List<object>();

                // Reads entries 0 to WriteCount-1 and stops at the first failed read. Setting id
                // to WriteCount acts as the loop break, since break only leaves the switch.
                // Example: WriteCount 5, reads 0 and 1 succeed, read 2 fails, id becomes 5 and
                // then 6, and the loop ends with 2 entries. Because WriteCount is at most 255,
                // id+1 cannot wrap.
                for (uint id = 0; id < WriteCount; ++id)
                {
                    switch (typeSpec)
                    {
                        case TypeSpec.eUint8:
                            byte oldValueUint8;

                            if (TouchScreenInterop.NW_GetSettingHistory8(device.Id, Driver, parentId, childId, id, out oldValueUint8))
                                history.Add(oldValueUint8);
                            else
                                id = WriteCount;
                            break;
                        case TypeSpec.eInt8:
                            sbyte oldValueInt8;

                            if (TouchScreenInterop.NW_GetSettingHistory8(device.Id, Driver, parentId, childId, id, out oldValueInt8))
                                history.Add(oldValueInt8);
                            else
                                id = WriteCount;
                            break;
                        case TypeSpec.eUint16:
                            ushort oldValueUint16;

                            if (TouchScreenInterop.NW_GetSettingHistory16(device.Id, Driver, parentId, childId, id, out oldValueUint16))
                                history.Add(oldValueUint16);
                            else
                                id = WriteCount;
                            break;
                        case TypeSpec.eInt16:
                            short oldValueInt16;

                            if (TouchScreenInterop.NW_GetSettingHistory16(device.Id, Driver, parentId, childId, id, out oldValueInt16))
                                history.Add(oldValueInt16);
                            else
                                id = WriteCount;
                            break;
                        case TypeSpec.eUint32:
                            uint oldValueUint32;

                            if (TouchScreenInterop.NW_GetSettingHistory32(device.Id, Driver, parentId, childId, id, out oldValueUint32))
                                history.Add(oldValueUint32);
                            else
                                id = WriteCount;
                            break;
                        case TypeSpec.eInt32:
                            int oldValueInt32;

                            if (TouchScreenInterop.NW_GetSettingHistory32(device.Id, Driver, parentId, childId, id, out oldValueInt32))
                                history.Add(oldValueInt32);
                            else
                                id = WriteCount;
                            break;
                        case TypeSpec.eFloat32:
                            float oldValueFloat32;

                            if (TouchScreenInterop.NW_GetSettingHistoryF(device.Id, Driver, parentId, childId, id, out oldValueFloat32))
                                history.Add(oldValueFloat32);
                            else
                                id = WriteCount;
                            break;
                        case TypeSpec.eBinPixMap:
                            byte[] oldValueHasPixMap = new byte[14];                      // char array to small throws exception
                            uint nOldValueLengthHasPixMap = (uint)oldValueHasPixMap.Length;

                            if (TouchScreenInterop.NW_GetSettingHistory(device.Id, Driver, parentId, childId, id, oldValueHasPixMap, ref nOldValueLengthHasPixMap))
                                history.Add(new PixMapValue(oldValueHasPixMap));
                            else
                                id = WriteCount;
                            break;
                        case TypeSpec.eBinSequenceStep:
                            byte[] oldValueHasSequencstStep = new byte[9];        // char array to small throws exception
                            uint nOldValueLengthHasSequenceStep = (uint)oldValueHasSequencstStep.Length;

                            if (TouchScreenInterop.NW_GetSettingHistory(device.Id, Driver, parentId, childId, id, oldValueHasSequencstStep, ref nOldValueLengthHasSequenceStep))
                                history.Add(new SequenceStepValue(oldValueHasSequencstStep));
                            else
                                id = WriteCount;
                            break;
                    }
                }
            }
            else
            {
                // RAM setting have no history.
                history = new List<object>();
            }
        }

        /// <summary>
        /// Restores a setting to its ROM value if it has changed. A RAM setting has no ROM value to restore.
        /// </summary>
        public void Undo()
        {
            // Compares string forms, so equal readings of different boxed types still count as
            // unchanged; RAM-only settings have a null RomValue and are skipped.
            if (RomValue != null && Value.ToString() != RomValue.ToString())
                TouchScreenInterop.NW_UndoSetting(device.Id, Driver, parentId, childId);
        }
        #endregion

        public object Value
        {
            get { return value; }
        }

        public object RomValue
        {
            get { return romValue; }
        }

        public List<object> History
        {
            // Returns a copy, so callers cannot change the cached history.
            get { return new List<object>(history); }
        }

        public string Name
        {
            // E.g. a driver setting with parent "Touch" and child "Gain" gives
            // "Driver.Touch.Gain".
            get { return string.Format("{0}.{1}.{2}", Driver ? "Driver" : "Device", ParentName, ChildName); }
        }

        public override string ToString()
        {
            return string.Format("{0} = {1}", Name, Value);
        }

        /// <summary>
        /// Parses the text into the type that typeSpec names, using the current culture, so "1,5"
        /// or "1.5" may be needed for a float. Bad or out-of-range text throws before anything is
        /// written, e.g. "300" for eUint8. The cached Value keeps the old reading until Update
        /// runs.
        /// </summary>
        public void Set(string value)
        {
            switch (typeSpec)
            {
                case TypeSpec.eUint8:
                    TouchScreenInterop.NW_SetSetting8(device.Id, Driver, parentId, childId, byte.Parse(value));
                    break;
                case TypeSpec.eInt8:
                    TouchScreenInterop.NW_SetSetting8(device.Id, Driver, parentId, childId, sbyte.Parse(value));
                    break;
                case TypeSpec.eUint16:
                    TouchScreenInterop.NW_SetSetting16(device.Id, Driver, parentId, childId, ushort.Parse(value));
                    break;
                case TypeSpec.eInt16:
                    TouchScreenInterop.NW_SetSetting16(device.Id, Driver, parentId, childId, short.Parse(value));
                    break;
                case TypeSpec.eUint32:
                    TouchScreenInterop.NW_SetSetting32(device.Id, Driver, parentId, childId, uint.Parse(value));
                    break;
                case TypeSpec.eInt32:
                    TouchScreenInterop.NW_SetSetting32(device.Id, Driver, parentId, childId, int.Parse(value));
                    break;
                case TypeSpec.eFloat32:
                    TouchScreenInterop.NW_SetSettingF(device.Id, Driver, parentId, childId, float.Parse(value));
                    break;
                case TypeSpec.eBinPixMap:
                    // Binary values are built from the text by PixMapValue and SequenceStepValue,
                    // and their full byte array is written along with the trailing true flag.
                    PixMapValue pixMapValue = new PixMapValue(value);
                    byte[] pixMapValueBytes = pixMapValue.Bytes;
                    uint nPixMapValueBytes = (uint)pixMapValueBytes.Length;
                    TouchScreenInterop.NW_SetSetting(device.Id, Driver, parentId, childId, pixMapValueBytes, nPixMapValueBytes, true);
                    break;
                case TypeSpec.eBinSequenceStep:
                    SequenceStepValue seqStepValue = new SequenceStepValue(value);
                    byte[] seqStepValueBytes = seqStepValue.Bytes;
                    uint nSeqStepValueBytes = (uint)seqStepValueBytes.Length;
                    TouchScreenInterop.NW_SetSetting(device.Id, Driver, parentId, childId, seqStepValueBytes, nSeqStepValueBytes, true);
                    break;
            }
        }

        public string Info
        {
            get
            {
                return string.Format("Type = {0}", typeSpec.ToString());
            }
        }

        public ParentNode ParentId
        {
            get { return parentId; }
        }

        public ChildNode ChildId
        {
            get { return childId; }
        }

        /// <summary>
        /// Explicit interface implementation: MemLocation can only be read through an ISetting
        /// reference.
        /// </summary>
        MemLocation ISetting.MemLocation
        {
            get { return memLocation; }
        }

        public TypeSpec Type
        {
            get { return typeSpec; }
        }

        public uint WriteCount
        {
            get { return nWriteCount; }
        }

        public uint WritesRemaining
        {
            // The history loop adds at most WriteCount entries, so the difference is never
            // negative. Example: WriteCount 3 with 1 history entry gives 2. RAM-only settings have
            // an empty history, so the result equals WriteCount.
            get { return (uint)(nWriteCount - history.Count); }
        }
    }

    /// <summary>
    /// If more appropriate the setting Id Parent/Child names can be resolved with NW_TranslateSetting.
    /// This allows the parent Id and child Id to be determined from a setting name and instance.
    /// For internal use only.
    /// </summary>
    public struct DurianSettingId
    {
        public bool isDriver;                   ///< @ref TouchScreenInterop.NW_TranslateSetting()
        public ParentNode parentId;             ///< @ref TouchScreenInterop.NW_TranslateSetting()
        public ChildNode childId;               ///< @ref TouchScreenInterop.NW_TranslateSetting()

        /// <summary>
        /// instance and the given ids go to NW_TranslateSetting; the translated parent and child
        /// ids are stored, while isDriver is kept as passed in.
        /// </summary>
        public DurianSettingId(uint instance, bool isDriver, ParentNode parentId, ChildNode childId)
        {
            ParentNode newParent;
            ChildNode newChild;
            TouchScreenInterop.NW_TranslateSetting(instance, isDriver, parentId, childId, out newParent, out newChild);

            this.isDriver = isDriver;
            this.parentId = newParent;
            this.childId = newChild;
        }
    }
}
