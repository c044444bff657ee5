// Stands in for the settings store of the controller board (reached through the native driver library's
// NW_*Setting* functions): a typed table of device and driver settings with RAM, ROM and default values,
// names, write counts and ROM history, saved and loaded as binary buffer/file and as XML.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Durian.Interop.TouchScreen;

namespace Durian.Simulation
{
    /// <summary>
    /// One setting: raw little-endian value bytes of its type's width.
    /// </summary>
    internal class SimSetting
    {
        public bool Driver;
        public ParentNode Parent;
        public ChildNode Child;
        public string ParentName;
        public string ChildName;
        public TypeSpec Type;
        public MemLocation Mem;
        public byte[] Ram;
        public byte[] Rom;
        public byte[] Default;
        public byte WriteCount;
        /// <summary>
        /// Earlier ROM values, most recent first.
        /// </summary>
        public readonly List<byte[]> History = new List<byte[]>();
    }

    internal class SimParent
    {
        public ParentNode Node;
        public string Name;
        public readonly List<SimSetting> Children = new List<SimSetting>();
    }

    internal class SettingsTable
    {
        #region Table contents

        // "PARENT: CHILD type value, ..." — names or numbers of ParentNode/ChildNode; types u8 i8 u16 i16 u32 i32 f pix seq.
        private static readonly string[] DeviceNodes =
        {
            "ACCESSORY_TYPE: PEN_WAVEFORM u8 0, KNIFE_WAVEFORM u8 0",
            "ADC_Dynamic: 306 f 3277, 307 f 3277, 308 f 29490, 309 f 3277, 310 f 29490, 311 f 29490, 312 f 3277, 313 f 29490",
            "ADC_Filter: ADC_ActiveXVal u16 32767, ADC_ActiveYVal u16 32767",
            "AUTOCORRECT: MODE u8 0, PSI_CORRECTION f 0, PSI_RATE u32 0",
            "BOOTM_W_TIMEOUT: BMRD_DCPD_RX1RF_CUTOFF f 1.4E+08, BOOTM_W_TIMEOUT_T u32 0",
            "COMMAND: CMD_OPERATE_NITRO_PHYSICALLY u8 0",
            "CP_NODE_PENMODESETTINGS: CP_LABEL_CURRENT_PENMODE u8 0",
            "CXCCH: SETTING_CXC_PROD_DATE u32 20260101, SETTING_REVISION u32 1",
            "ERASER_WAVEFORM: PEN_0KEY u8 0, PEN_1KEY u8 0",
            "FIRMWARE_INFO: FIRMWARE_INFO_MAJORVERSION u32 0, FIRMWARE_INFO_MINORVERSION u32 0, FIRMWARE_INFO_PATCHVERSION u32 0, FIRMWARE_INFO_BUILDVERSION u32 0, MODEL_NUMBER u32 0, SERIAL_NUMBER u32 0",
            "FPGA: SETTING_FPGA_PRODUCTIONDATE u32 20260101",
            "ID_DURIAN: id_Onboard_Processing u16 1",
            "INTERFACE: SETTING_USB_VENDOR_ID u16 0, SETTING_USB_PRODUCT_ID u16 0, SETTING_USB_REV u16 0, SETTING_USB_RNDIS_DRIVER_MODE u8 0",
            "KNIFE_WAVEFORM: PEN_0KEY u8 0, PEN_1KEY u8 0",
            "MODEL: MODEL_0 u32 0, MODEL_1 u32 0",
            "ModeDisplay: PentrayEnabled u8 0",
            "NN_DEVICE_INFO: NN_DEVICE_INFO_SET_CALIB_DATE u32 0",
            "NODE_VDEVICE: VDEVICE_CD_TRIGGER_PERCENTAGE u8 50",
            "NODE_VDPANEL: VDPANEL_CD_X u16 1920, VDPANEL_CD_Y u16 1080, VDPANEL_CD_ACTIVEAREAX u16 1920, VDPANEL_CD_ACTIVEAREAY u16 1080, VDPANEL_CD_ACTIVEOFFSETX u16 0, VDPANEL_CD_ACTIVEOFFSETY u16 0",
            "NODE_VRECALIBRATION: VRECALIBRATION_CD_NITROENABLED u8 0",
            "NW_CAL: NW_CAL_FACTORY_TEMPERATURE f 25, NW_CF_FACTORY_TEMPERATURE f 25",
            "NW_MAX: NW_MAX_MAXDEVX u16 10, NW_MAX_MAXDEVY u16 10",
            "NW_SYSTEM_DATE: 1 u32 0, 2 u32 0, 3 u32 0",
            "NW_TOUCH_PARAM: 410 f 0, 411 f 0, 412 f 0, 413 f 0, 414 f 0, 415 f 0, 416 f 0, 417 f 0, 418 f 0, 419 f 0, 420 f 0, 421 f 0, 422 f 0, 423 f 0, 424 f 0, 425 f 0",
            "OP_SETUP: TOTAL_PIXELS u32 1024",
            "P_CALIBRATION: C_BOARD_RANGE_X u16 32767",
            "P_CONFIGURATION: C_DISPLAY_RANGE_X u16 1920, C_DISPLAY_RANGE_Y u16 1080, C_ACTIVE_AREA_X u16 1920, C_ACTIVE_AREA_Y u16 1080",
            "P_ZGP_CMD: 448 seq 0, 449 seq 0, 450 seq 0, 451 seq 0, 452 seq 0, 453 seq 0, 454 seq 0, 455 seq 0, 456 seq 0, 457 seq 0, 458 seq 0, 459 seq 0, 460 seq 0, 461 seq 0, 462 seq 0, 463 seq 0, 464 seq 0, 465 seq 0, 466 seq 0, 467 seq 0",
            "PALM_REJECTION: PRM_LCD_WIDTH u16 1920, PRM_LCD_HEIGHT u16 1080",
            "PANEL: PANEL_WIDTH u16 1920, PANEL_HEIGHT u16 1080, ACTIVE_AREA_WIDTH u16 1920, ACTIVE_AREA_HEIGHT u16 1080, ACTIVE_AREA_OFFSET_X u16 0, ACTIVE_AREA_OFFSET_Y u16 0",
            "PARENT_NODE_DRAW_TEST: DRAW_TEST_X1 f 0, DRAW_TEST_X2 f 0, DRAW_TEST_X3 f 0, DRAW_TEST_X4 f 0, DRAW_TEST_Y1 f 0, DRAW_TEST_Y2 f 0, DRAW_TEST_Y3 f 0, DRAW_TEST_Y4 f 0",
            "PARENT_NODE_FUNNEL_CALIBRATION: FUNNEL_CALIBRATION_MODEL_NUMBER u32 0",
            "PEN_WAVEFORM: PEN_0KEY u8 0, PEN_1KEY u8 0",
            "QA_DURIAN_PARAM: 1 u16 0, 2 u16 0, 3 u16 0, 4 u16 0, 5 u16 0, 6 u16 0, 7 u16 0, 8 u16 0",
            "QA_TEST_BMARK: CAMERA_COUNT u8 0",
            "RESN_OperationModeSet: ON_OperationMode u8 0",
            "RESN_ScreenSettings: SS_ScreenWidthInMM u16 1000, SS_ScreenHeightInMM u16 600",
            "ROOT: TOUCH0_X_HIGH_CUTOFF u16 0",
            "SELECTOR_WAVEFORM: PEN_0KEY u8 0, PEN_1KEY u8 0",
            "SORAKA: SETTING_SORAKA_PROD_DATE u32 20260101",
            "SettingAcqItg: AmbientCorrectionMode u8 1",
            "TOUCHSCREEN_CHIP20: BW_ACTIVE_AREA_X u16 1920, BW_ACTIVE_AREA_Y u16 1080",
            "TOUCH_SCREEN_SEETINGS_CALIBRATION: MAX_X_COORDINATE u16 32767, MAX_Y_COORDINATE u16 32767, VALID_RESOLUTION_X u16 1920, VALID_RESOLUTION_Y u16 1080",
            "TOUCH_SCREEN_SETTINGS_HARDWARE: SETTINGS_HARDWARE_FIRMWARE_VERSION u32 0",
            "TUCH_CTRL_PNODE_ARM_TYPES: TUCH_CTRL_CNODE_REP_TYPE u32 0",
            "TouchProcessing: Nc_PixelsPerCamera u16 1024",
            "id_ADCC: id_ADCC_Sensor_Offset_X u16 0, id_ADCC_Sensor_Offset_Y u16 0, id_ADCC_Sensor_Scale_X u16 0, id_ADCC_Sensor_Scale_Y u16 0, id_ADCC_Sensor_Priority_Thresh u16 0, id_ADCC_Add_Outlier_Distance u16 0, id_ADCC_Add_Outlier_To_Sensor_Distance u16 0, id_ADCC_Calib_Accept_Criteria u16 0",
            "id_ADCC_Supported_Features: id_ADCC_Supported_Features u32 5",
            "id_BBScratch: 142 u16 0, 143 u16 0, 144 u16 0, 145 u16 0, 146 u16 0, 147 u16 0, 148 u16 0, 149 u16 0, 150 u16 0, 151 u16 0, 152 u16 0, 153 u16 0, 154 u16 0, 155 u16 0, 156 u16 0, 157 u16 0, 174 u16 0, 175 u16 0, 176 u16 0, 177 u16 0",
            "id_CamBrightnessY: " + Brightness, "id_CamBrightnessCb: " + Brightness, "id_CamBrightnessCr: " + Brightness, "id_CamBrightnessMosaic: " + Brightness,
            "haptics: omniphase_mode u16 0, controller_id u16 0, global_mode u16 0, calibration_state u16 0, orientation u16 0, max_amplitude u16 0, global_gain u16 0",
            "haptic_actuator_1: " + Actuator, "haptic_actuator_2: " + Actuator, "haptic_actuator_3: " + Actuator,
            "haptic_actuator_4: " + Actuator, "haptic_actuator_5: " + Actuator, "haptic_actuator_6: " + Actuator,
            "haptic_jit_sequence_default: sequence_order u16 0, click_force u16 0, correction_force_mm u16 0, queue_length u16 0",
            "70: 108 u8 0",
        };

        private const string Brightness = "id_ToMindTime u16 0, id_ImmatThreshMin u16 0, id_ImmatThreshMax u16 0, id_BBFixedBrightness u16 0, id_BBBrightness u16 0, id_TrackingEnable u16 0, id_TrackingTime u16 0";
        private const string Actuator = "resonant_gain u16 0, resonant_trapezoid u16 0, solidness u16 0, sharpness u16 0, impact u16 0";

        // Children of every camera node (NW_GetCameraParentNode); 20 is the shutter, 116 the 14-byte pixmap.
        private const string CameraChildren =
            "20 u16 100, PIXMAP pix 0, START_APERTURE u16 300, STOP_APERTURE u16 700, ANGLE_AP_LO u16 300, ANGLE_AP_HI u16 700, " +
            "BOUNDARY1_LO u16 300, BOUNDARY1_HI u16 400, BOUNDARY2_LO u16 450, BOUNDARY2_HI u16 550, BOUNDARY3_LO u16 600, BOUNDARY3_HI u16 700, " +
            "CameraApertureIdxTopLeft u16 300, CameraApertureIdxBottomRight u16 700, CameraReflection u8 0, " +
            "CameraDeadzone10 u16 0, CameraDeadzone11 u16 0, CameraDeadzone20 u16 0, CameraDeadzone21 u16 0, CameraDeadzone30 u16 0, CameraDeadzone31 u16 0, " +
            "DEADZONE00_STARTPIXEL u16 0, DEADZONE00_STOPPIXEL u16 0, DEADZONE01_STARTPIXEL u16 0, DEADZONE01_STOPPIXEL u16 0, DEADZONE02_STARTPIXEL u16 0, DEADZONE02_STOPPIXEL u16 0, " +
            "DEADZONE_LEFT_LOW i16 0, DEADZONE_LEFT_HIGH i16 0, DEADZONE_RIGHT_LOW i16 0, DEADZONE_RIGHT_HIGH i16 0, DEADZONE_TOP_LOW i16 0, DEADZONE_TOP_HIGH i16 0, " +
            "CAM_CD_X f 0, CAM_CD_Y f 0, CAM_CD_R f 0, CAM_CD_CC0 f 0, CAM_CD_CC1 f 0, CAM_CD_CC2 f 0, CAM_CD_CC3 f 0, CAM_CD_CC4 f 0, CAM_CD_CC5 f 0, CAM_CD_CC6 f 0, " +
            "CAM_POSITION_X f 0, CAM_POSITION_Y f 0, CAM_ROTATION_A f 0, CAM_ROTATION_B f 0, CAM_ROTATION_R f 0, " +
            "CAM_COEFFICIENT_A f 0, CAM_COEFFICIENT_B f 0, CAM_COEFFICIENT_D f 0, CAM_COEFFICIENT_E f 0, CAM_COEFFICIENT_G f 0, " +
            "EDGE_LEFT f 0, EDGE_RIGHT f 0, NITRO_EDGE_ENABLE_FLAG u8 0, " +
            "PNIC_CameraPosX f 0, PNIC_CameraPosY f 0, PNIC_OAR f 0, PNIC_AlphaCoefficient f 0, PNIC_BetaCoefficient f 0, PNIC_GammaCoefficient f 0, PNIC_DeltaCoefficient f 0, " +
            "PNIC_EpsilonCoefficient f 0, PNIC_PhiCoefficient f 0, PNIC_SigmaCoefficient f 0, PNIC_OmegaCoefficient f 0, " +
            "SETTING_CAM_RETICULE_SELECT_FLAGS u8 1, SETTING_LINEARISE_COEFF_0 f 1, " +
            "ZAXIS_NOISE_COEFFICIENT_A f 0, ZAXIS_NOISE_COEFFICIENT_B f 0, ZAXIS_NOISE_COEFFICIENT_C f 0, ZAXIS_NOISE_COEFFICIENT_D f 0, " +
            "ZAXIS_PSF_COEFFICIENT_A f 0, ZAXIS_PSF_COEFFICIENT_B f 0, ZAXIS_PSF_COEFFICIENT_C f 0, " +
            "id_ToMindTime u16 0, id_ImmatThreshMin u16 0, id_ImmatThreshMax u16 0, id_BBFixedBrightness u16 0, id_BBAutoTargetBrightness u16 0, id_BBMaxSearchSpeed u16 0, " +
            "id_TrackingAlgoEnable u16 0, id_TrackingFlickRejectionTime u16 0, id_TrackingMergeTime u16 0, id_TrackingMaxFlickDistance u16 0, id_TrackingMinDistance u16 0, " +
            "id_CamNDQuality u16 0, id_CamNDOutThresh u16 0, id_CamBBImmatExposureTime u16 0";

        // Children of INFRARED_0 + camera.
        private const string InfraredChildren = "INFRARED_isp_gain u16 16, INFRARED_isp_shutterTime u16 100";

        private static readonly string[] DriverNodes =
        {
            "DRIVER_INFO: DRIVER_INFO_MAJORVERSION u16 1, DRIVER_INFO_MINORVERSION u16 0, DRIVER_INFO_PATCHVERSION u16 0, DRIVER_INFO_BUILDVERSION u16 0",
            "SettingAcqItg: AmbientCorrectionMode u8 1",
        };

        #endregion

        private readonly object sync = new object();
        private readonly List<SimParent> device = new List<SimParent>();
        private readonly List<SimParent> driver = new List<SimParent>();
        private readonly Dictionary<string, SimSetting> index = new Dictionary<string, SimSetting>();

        public SettingsTable(uint numCameras)
        {
            foreach (string node in DeviceNodes)
                AddNode(false, node);
            for (uint cam = 0; cam < numCameras; cam++)
            {
                AddNode(false, (int)SimulatedDevice.FirstCameraNode + cam + ": " + CameraChildren);
                AddNode(false, (int)(ParentNode.INFRARED_0 + (int)cam) + ": " + InfraredChildren);
                // Cameras in the corners of a 1000 x 600 panel, so positions differ.
                float x = (cam % 2) * 1000f, y = (cam / 2) * 600f;
                ParentNode node = SimulatedDevice.FirstCameraNode + (int)cam;
                foreach (ChildNode c in new[] { ChildNode.CAM_CD_X, ChildNode.CAM_POSITION_X, ChildNode.PNIC_CameraPosX })
                    Find(false, node, c).Ram = BitConverter.GetBytes(x);
                foreach (ChildNode c in new[] { ChildNode.CAM_CD_Y, ChildNode.CAM_POSITION_Y, ChildNode.PNIC_CameraPosY })
                    Find(false, node, c).Ram = BitConverter.GetBytes(y);
            }
            Find(false, ParentNode.QA_TEST_BMARK, ChildNode.CAMERA_COUNT).Ram = new byte[] { (byte)numCameras };
            foreach (string node in DriverNodes)
                AddNode(true, node);
        }

        #region Building

        // The tree names of the panel's and the cameras' geometry, as the models' defaults name them (DEVICE.PANEL.X,
        // DEVICE.CAM0.X) and the puck setups read them.
        private static string NodeName(ParentNode p)
        {
            int n = (int)p - (int)SimulatedDevice.FirstCameraNode;
            if (n >= 0)
                return "CAM" + n;
            if (p == ParentNode.NODE_VDPANEL)
                return "PANEL";
            n = (int)p - (int)ParentNode.INFRARED_0;
            if (n > 0 && n < 8)
                return "INFRARED_" + n;
            return Enum.IsDefined(typeof(ParentNode), p) ? p.ToString() : "PARENT_" + (int)p;
        }

        private static string NodeName(ChildNode c)
        {
            string name = c.ToString();
            if (name.StartsWith("VDPANEL_CD_") || name == "CAM_CD_X" || name == "CAM_CD_Y" || name == "CAM_CD_R")
                return name.Substring(name.LastIndexOf('_') + 1);
            return Enum.IsDefined(typeof(ChildNode), c) ? c.ToString() : "CHILD_" + (int)c;
        }

        private static ParentNode ParseParent(string text)
        {
            text = text.Trim();
            if (text.StartsWith("CAMERA_", StringComparison.OrdinalIgnoreCase))
                return SimulatedDevice.FirstCameraNode + int.Parse(text.Substring(7), CultureInfo.InvariantCulture);
            if (text.StartsWith("INFRARED_", StringComparison.OrdinalIgnoreCase))
                return ParentNode.INFRARED_0 + int.Parse(text.Substring(9), CultureInfo.InvariantCulture);
            if (text.StartsWith("PARENT_", StringComparison.OrdinalIgnoreCase) && text.Substring(7).All(char.IsDigit))
                text = text.Substring(7);
            return (ParentNode)Enum.Parse(typeof(ParentNode), text);
        }

        private static ChildNode ParseChild(string text)
        {
            text = text.Trim();
            if (text.StartsWith("CHILD_", StringComparison.OrdinalIgnoreCase) && text.Substring(6).All(char.IsDigit))
                text = text.Substring(6);
            return (ChildNode)Enum.Parse(typeof(ChildNode), text);
        }

        private static readonly string[] TypeTokens = { "u8", "i8", "u16", "i16", "u32", "i32", "f", "pix", "seq" };
        private static readonly TypeSpec[] TypeValues = { TypeSpec.eUint8, TypeSpec.eInt8, TypeSpec.eUint16, TypeSpec.eInt16, TypeSpec.eUint32, TypeSpec.eInt32, TypeSpec.eFloat32, TypeSpec.eBinPixMap, TypeSpec.eBinSequenceStep };
        // Type names of the XML format (the same as the model files' default settings).
        private static readonly string[] XmlTypes = { "UINT8", "INT8", "UINT16", "INT16", "UINT32", "INT32", "FLOAT", "PIXMAP", "SEQ" };

        private void AddNode(bool isDriver, string spec)
        {
            int colon = spec.IndexOf(':');
            ParentNode p = ParseParent(spec.Substring(0, colon));
            List<SimParent> parents = isDriver ? driver : device;
            SimParent parent = parents.FirstOrDefault(x => x.Node == p);
            if (parent == null)
            {
                parent = new SimParent { Node = p, Name = NodeName(p) };
                parents.Add(parent);
            }
            foreach (string item in spec.Substring(colon + 1).Split(','))
            {
                string[] parts = item.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                ChildNode c = ParseChild(parts[0]);
                SimSetting s = new SimSetting
                {
                    Driver = isDriver, Parent = p, Child = c, ParentName = parent.Name, ChildName = NodeName(c),
                    Type = TypeValues[Array.IndexOf(TypeTokens, parts[1])],
                    Mem = isDriver ? MemLocation.RAM : MemLocation.BOTH,
                };
                s.Ram = Parse(s.Type, parts[2]);
                parent.Children.Add(s);
                index[Key(isDriver, p, c)] = s;
            }
        }

        private static string Key(bool isDriver, ParentNode p, ChildNode c)
        {
            return (isDriver ? "D" : "V") + (int)p + "." + (int)c;
        }

        /// <summary>
        /// Writes the identity of the settings file into the settings that report it.
        /// </summary>
        public void SetIdentity(uint model, uint serial, uint vid, uint pid, uint rev, uint protocol, uint bootloader, string firmware)
        {
            string[] fw = firmware.Split('.');
            ChildNode[] fwChildren = { ChildNode.FIRMWARE_INFO_MAJORVERSION, ChildNode.FIRMWARE_INFO_MINORVERSION, ChildNode.FIRMWARE_INFO_PATCHVERSION, ChildNode.FIRMWARE_INFO_BUILDVERSION };
            for (int i = 0; i < fwChildren.Length; i++)
                Find(false, ParentNode.FIRMWARE_INFO, fwChildren[i]).Ram = BitConverter.GetBytes(i < fw.Length ? uint.Parse(fw[i], CultureInfo.InvariantCulture) : 0u);
            Find(false, ParentNode.TOUCH_SCREEN_SETTINGS_HARDWARE, ChildNode.SETTINGS_HARDWARE_FIRMWARE_VERSION).Ram = BitConverter.GetBytes(uint.Parse(fw[0], CultureInfo.InvariantCulture));
            Find(false, ParentNode.FIRMWARE_INFO, ChildNode.MODEL_NUMBER).Ram = BitConverter.GetBytes(model);
            Find(false, ParentNode.FIRMWARE_INFO, ChildNode.SERIAL_NUMBER).Ram = BitConverter.GetBytes(serial);
            Find(false, ParentNode.MODEL, ChildNode.MODEL_0).Ram = BitConverter.GetBytes(model);
            Find(false, ParentNode.PARENT_NODE_FUNNEL_CALIBRATION, ChildNode.FUNNEL_CALIBRATION_MODEL_NUMBER).Ram = BitConverter.GetBytes(model);
            SetUsb((ushort)vid, (ushort)pid, (ushort)rev, false, false);
            Protocol = protocol;
            Bootloader = bootloader;
        }

        public uint Protocol;
        public uint Bootloader;

        /// <summary>
        /// The INTERFACE settings (NW_SetUSBVidPid programs them into RAM and ROM).
        /// </summary>
        public void SetUsb(ushort vid, ushort pid, ushort rev, bool driverMode, bool rom)
        {
            lock (sync)
            {
                if (rom)
                    FlashChecksum = null;
                SetRaw(Find(false, ParentNode.INTERFACE, ChildNode.SETTING_USB_VENDOR_ID), BitConverter.GetBytes(vid), rom);
                SetRaw(Find(false, ParentNode.INTERFACE, ChildNode.SETTING_USB_PRODUCT_ID), BitConverter.GetBytes(pid), rom);
                SetRaw(Find(false, ParentNode.INTERFACE, ChildNode.SETTING_USB_REV), BitConverter.GetBytes(rev), rom);
                SetRaw(Find(false, ParentNode.INTERFACE, ChildNode.SETTING_USB_RNDIS_DRIVER_MODE), new byte[] { (byte)(driverMode ? 1 : 0) }, rom);
            }
        }

        private static void SetRaw(SimSetting s, byte[] value, bool rom)
        {
            s.Ram = Fit(value, s.Ram.Length);
            if (rom)
                s.Rom = (byte[])s.Ram.Clone();
        }

        /// <summary>
        /// [Settings]/[DriverSettings] lines of the settings file: PARENT.CHILD = value.
        /// </summary>
        public void ApplyOverrides(IEnumerable<KeyValuePair<string, string>> lines, bool isDriver)
        {
            foreach (KeyValuePair<string, string> line in lines)
            {
                int dot = line.Key.IndexOf('.');
                SimSetting s = dot < 0 ? null : Find(isDriver, ParseParent(line.Key.Substring(0, dot)), ParseChild(line.Key.Substring(dot + 1)));
                if (s == null)
                    throw new InvalidDataException("Simulated device: no setting " + line.Key);
                s.Ram = Parse(s.Type, line.Value);
            }
        }

        /// <summary>
        /// The values read so far become ROM and factory defaults.
        /// </summary>
        public void MakeCurrentDefault()
        {
            foreach (SimSetting s in index.Values)
            {
                s.Rom = (byte[])s.Ram.Clone();
                s.Default = (byte[])s.Ram.Clone();
            }
        }

        #endregion

        #region Values

        private static int Width(TypeSpec type)
        {
            switch (type)
            {
                case TypeSpec.eUint8: case TypeSpec.eInt8: return 1;
                case TypeSpec.eUint16: case TypeSpec.eInt16: return 2;
                case TypeSpec.eBinPixMap: return 14;
                case TypeSpec.eBinSequenceStep: return 9;
                default: return 4;
            }
        }

        private static byte[] Fit(byte[] value, int width)
        {
            byte[] b = new byte[width];
            Array.Copy(value, b, Math.Min(width, value.Length));
            return b;
        }

        /// <summary>
        /// Text to value bytes: numbers (integers also as 0x hex), binaries as 0x hex bytes or 0.
        /// </summary>
        public static byte[] Parse(TypeSpec type, string text)
        {
            text = text.Trim();
            CultureInfo ci = CultureInfo.InvariantCulture;
            bool hex = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
            switch (type)
            {
                case TypeSpec.eUint8: return new[] { (byte)SimulatedDevice.Number(text) };
                case TypeSpec.eInt8: return new[] { (byte)sbyte.Parse(text, ci) };
                case TypeSpec.eUint16: return BitConverter.GetBytes((ushort)SimulatedDevice.Number(text));
                case TypeSpec.eInt16: return BitConverter.GetBytes(short.Parse(text, ci));
                case TypeSpec.eUint32: return BitConverter.GetBytes(SimulatedDevice.Number(text));
                case TypeSpec.eInt32: return BitConverter.GetBytes(hex ? (int)SimulatedDevice.Number(text) : int.Parse(text, ci));
                case TypeSpec.eFloat32: return BitConverter.GetBytes(float.Parse(text, NumberStyles.Float, ci));
                default:
                    byte[] b = new byte[Width(type)];
                    if (hex)
                        for (int i = 0; i < b.Length && 2 + 2 * i + 1 < text.Length; i++)
                            b[i] = byte.Parse(text.Substring(2 + 2 * i, 2), NumberStyles.HexNumber, ci);
                    return b;
            }
        }

        public static string Format(TypeSpec type, byte[] b)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            switch (type)
            {
                case TypeSpec.eUint8: return b[0].ToString(ci);
                case TypeSpec.eInt8: return ((sbyte)b[0]).ToString(ci);
                case TypeSpec.eUint16: return BitConverter.ToUInt16(b, 0).ToString(ci);
                case TypeSpec.eInt16: return BitConverter.ToInt16(b, 0).ToString(ci);
                case TypeSpec.eUint32: return BitConverter.ToUInt32(b, 0).ToString(ci);
                case TypeSpec.eInt32: return BitConverter.ToInt32(b, 0).ToString(ci);
                case TypeSpec.eFloat32: return BitConverter.ToSingle(b, 0).ToString("R", ci);
                default: return "0x" + BitConverter.ToString(b).Replace("-", "");
            }
        }

        #endregion

        #region Access

        public SimSetting Find(bool isDriver, ParentNode p, ChildNode c)
        {
            SimSetting s;
            return index.TryGetValue(Key(isDriver, p, c), out s) ? s : null;
        }

        public List<SimParent> Parents(bool isDriver)
        {
            return isDriver ? driver : device;
        }

        /// <summary>
        /// A copy of the RAM value (source -1), the ROM value (-2) or an earlier ROM value (history index), padded to 8 bytes; null if none.
        /// </summary>
        public byte[] Read(bool isDriver, ParentNode p, ChildNode c, int source)
        {
            lock (sync)
            {
                SimSetting s = Find(isDriver, p, c);
                if (s == null)
                    return null;
                byte[] b = source == -1 ? s.Ram : source == -2 ? s.Rom : source < s.History.Count ? s.History[source] : null;
                if (b == null)
                    return null;
                return Fit(b, Math.Max(8, b.Length));
            }
        }

        public int Length(bool isDriver, ParentNode p, ChildNode c)
        {
            SimSetting s = Find(isDriver, p, c);
            return s == null ? 0 : s.Ram.Length;
        }

        /// <summary>
        /// Stores a RAM value (cut or zero-padded to the setting's width); false for an unknown setting.
        /// </summary>
        public bool Write(bool isDriver, ParentNode p, ChildNode c, byte[] value)
        {
            lock (sync)
            {
                SimSetting s = Find(isDriver, p, c);
                if (s == null)
                    return false;
                s.Ram = Fit(value, s.Ram.Length);
                return true;
            }
        }

        private static bool HasRom(SimSetting s)
        {
            return s.Mem == MemLocation.ROM || s.Mem == MemLocation.BOTH;
        }

        private IEnumerable<SimSetting> All(bool isDriver)
        {
            return Parents(isDriver).SelectMany(x => x.Children);
        }

        /// <summary>
        /// RAM to ROM for every changed ROM setting; the old ROM value goes to the history.
        /// </summary>
        public void Commit(bool isDriver)
        {
            lock (sync)
            {
                if (!isDriver)
                    FlashChecksum = null;
                foreach (SimSetting s in All(isDriver).Where(HasRom))
                {
                    if (!s.Ram.SequenceEqual(s.Rom))
                    {
                        s.History.Insert(0, s.Rom);
                        s.Rom = (byte[])s.Ram.Clone();
                        if (s.WriteCount < byte.MaxValue)
                            s.WriteCount++;
                    }
                }
            }
        }

        public bool Undo(bool isDriver, ParentNode p, ChildNode c)
        {
            lock (sync)
            {
                SimSetting s = Find(isDriver, p, c);
                if (s == null || !HasRom(s))
                    return false;
                s.Ram = (byte[])s.Rom.Clone();
                return true;
            }
        }

        /// <summary>
        /// ROM to RAM for every ROM setting, or only for ROM-only settings.
        /// </summary>
        public void UndoAll(bool isDriver, bool romOnly)
        {
            lock (sync)
            {
                foreach (SimSetting s in All(isDriver).Where(HasRom))
                    if (!romOnly || s.Mem == MemLocation.ROM)
                        s.Ram = (byte[])s.Rom.Clone();
            }
        }

        public void RestoreDefaults(bool isDriver)
        {
            lock (sync)
            {
                foreach (SimSetting s in All(isDriver))
                    s.Ram = (byte[])s.Default.Clone();
            }
        }

        /// <summary>
        /// The ROM checksum that the flash holds when the identity file gives one (FlashChecksum); null when it is
        /// the checksum of the ROM values, as after a commit has written the flash.
        /// </summary>
        public uint? FlashChecksum;

        /// <summary>
        /// The checksums held (nRAM/nROM) and calculated from the values (nCalc...); true when they match.
        /// </summary>
        public bool Checksum(out Checksum cs)
        {
            lock (sync)
            {
                cs = new Checksum();
                foreach (SimSetting s in All(false))
                {
                    cs.nCalcRAMChecksum += (uint)s.Ram.Sum(b => b);
                    if (HasRom(s))
                        cs.nCalcROMChecksum += (uint)s.Rom.Sum(b => b);
                }
                cs.nRAMChecksum = cs.nCalcRAMChecksum;
                cs.nROMChecksum = FlashChecksum ?? cs.nCalcROMChecksum;
                return cs.nROMChecksum == cs.nCalcROMChecksum;
            }
        }

        #endregion

        #region Save and load

        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("SIMS");

        /// <summary>
        /// Binary form: "SIMS", then per setting parent (u16), child (u16), length (u8) and the RAM bytes.
        /// </summary>
        public byte[] SaveBinary(bool isDriver)
        {
            lock (sync)
            {
                using (MemoryStream ms = new MemoryStream())
                using (BinaryWriter w = new BinaryWriter(ms))
                {
                    w.Write(Magic);
                    w.Write(isDriver);
                    foreach (SimSetting s in All(isDriver))
                    {
                        w.Write((ushort)s.Parent);
                        w.Write((ushort)s.Child);
                        w.Write((byte)s.Ram.Length);
                        w.Write(s.Ram);
                    }
                    w.Flush();
                    return ms.ToArray();
                }
            }
        }

        public bool LoadBinary(byte[] data, int size)
        {
            if (size < Magic.Length + 1 || !data.Take(Magic.Length).SequenceEqual(Magic))
                return false;
            using (BinaryReader r = new BinaryReader(new MemoryStream(data, 0, size)))
            {
                r.ReadBytes(Magic.Length);
                bool isDriver = r.ReadBoolean();
                while (r.BaseStream.Position + 5 <= size)
                {
                    ParentNode p = (ParentNode)r.ReadUInt16();
                    ChildNode c = (ChildNode)r.ReadUInt16();
                    byte[] value = r.ReadBytes(r.ReadByte());
                    Write(isDriver, p, c, value);
                }
            }
            return true;
        }

        /// <summary>
        /// XML form, the shape of the model files' default settings:
        /// &lt;Settings&gt;&lt;Device&gt;&lt;PARENT Parent="n"&gt;&lt;CHILD Type="UINT16" Child="n"&gt;&lt;Value&gt;...
        /// </summary>
        public string SaveXml(bool isDriver)
        {
            lock (sync)
            {
                XElement root = new XElement(isDriver ? "Driver" : "Device",
                    Parents(isDriver).Select(p => new XElement(p.Name, new XAttribute("Parent", (int)p.Node),
                        p.Children.Select(s => new XElement(s.ChildName,
                            new XAttribute("Type", XmlTypes[Array.IndexOf(TypeValues, s.Type)]),
                            new XAttribute("Child", (int)s.Child),
                            new XElement("Value", Format(s.Type, s.Ram)))))));
                return new XDocument(new XElement("Settings", root)).ToString();
            }
        }

        /// <summary>
        /// Takes the value of every element with Parent/Child numbers that names a known setting (under a Driver element: driver settings).
        /// </summary>
        public bool LoadXml(string xml)
        {
            XDocument doc;
            try
            {
                doc = XDocument.Parse(xml);
            }
            catch (System.Xml.XmlException)
            {
                return false;
            }
            foreach (XElement e in doc.Descendants().Where(x => x.Attribute("Child") != null && x.Parent != null && x.Parent.Attribute("Parent") != null))
            {
                bool isDriver = e.Ancestors("Driver").Any();
                ParentNode p = (ParentNode)int.Parse(e.Parent.Attribute("Parent").Value, CultureInfo.InvariantCulture);
                ChildNode c = (ChildNode)int.Parse(e.Attribute("Child").Value, CultureInfo.InvariantCulture);
                SimSetting s = Find(isDriver, p, c);
                XElement value = e.Element("Value");
                if (s != null && value != null)
                    Write(isDriver, p, c, Parse(s.Type, value.Value));
            }
            return true;
        }

        #endregion
    }
}
