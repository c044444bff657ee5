// Stands in for the controller board's native driver library (types of Durian.Interop and Durian.Interop.TouchScreen): a managed simulation, see Durian/SimulatedDevice.cs.
// Enum numbering satisfies the numeric dependencies of the calling code; the shipped model XML uses the same numbers.
using System;
using System.Text;
using System.Runtime.InteropServices;
using TS = Durian.Interop.TouchScreen;
using DPS = Durian.Interop.Driver.PuckSetup;
using Cal = Durian.Interop.Calibration;

namespace Durian.Interop.TouchScreen
{
    // ===== setting ids =====
    // This numbering satisfies every numeric dependency found in the code:
    //  * value 0 is avoided: DurianDevice.OnSettingsReceived treats parentId==0 || childId==0 as "refresh everything";
    //  * INFRARED_0 + a (a = camera index) -> INFRARED_0..INFRARED_0+5 reserved (TwoCamAutoCamTask);
    //  * literal (ParentNode)70 with (ChildNode)108 (uint8) is used by SBRPenTrayTestTask -> 70 kept free here;
    //  * NW_GetCameraParentNode(cam) must return one distinct ParentNode per camera (no name is used by the code;
    //    the stand-in uses 200 + cam). Each camera node holds all per-camera children of the settings table.
    public enum ParentNode
    {
        ACCESSORY_TYPE = 1, ADC_Dynamic = 2, ADC_Filter = 3, AUTOCORRECT = 4, BOOTM_W_TIMEOUT = 5,
        COMMAND = 6, CP_NODE_PENMODESETTINGS = 7, CXCCH = 8, DRIVER_INFO = 9, ERASER_WAVEFORM = 10,
        FIRMWARE_INFO = 11, FPGA = 12, GET_SCREEN_MAPPING = 13, ID_DURIAN = 14, INFRARED_0 = 15,
        INTERFACE = 23, KNIFE_WAVEFORM = 24, MODEL = 25, ModeDisplay = 26, NN_DEVICE_INFO = 27,
        NODE_VDEVICE = 28, NODE_VDPANEL = 29, NODE_VRECALIBRATION = 30, NW_CAL = 31, NW_MAX = 32,
        NW_SYSTEM_DATE = 33, NW_TOUCH_PARAM = 34, OP_SETUP = 35, PALM_REJECTION = 36, PANEL = 37,
        PARENT_NODE_DRAW_TEST = 38, PARENT_NODE_FUNNEL_CALIBRATION = 39, PEN_WAVEFORM = 40, P_CALIBRATION = 41, P_CONFIGURATION = 42,
        P_ZGP_CMD = 43, QA_DURIAN_PARAM = 44, QA_TEST_BMARK = 45, RESN_OperationModeSet = 46, RESN_ScreenSettings = 47,
        ROOT = 48, SELECTOR_WAVEFORM = 49, SORAKA = 50, SettingAcqItg = 51, TOUCHSCREEN_CHIP20 = 52,
        TOUCH_SCREEN_SEETINGS_CALIBRATION = 53, TOUCH_SCREEN_SETTINGS_HARDWARE = 54, TUCH_CTRL_PNODE_ARM_TYPES = 55, TouchProcessing = 56, id_ADCC = 57,
        id_ADCC_Supported_Features = 58, id_BBScratch = 59, id_CamBrightnessCb = 60, id_CamBrightnessCr = 61, id_CamBrightnessMosaic = 62,
        id_CamBrightnessY = 63, haptic_actuator_1 = 64, haptic_actuator_2 = 65, haptic_actuator_3 = 66, haptic_actuator_4 = 67,
        haptic_actuator_5 = 68, haptic_actuator_6 = 69, haptic_jit_sequence_default = 71, haptics = 72
    }

    // Numeric dependencies (all honoured by this numbering):
    //  * DEADZONE0n_STARTPIXEL = DEADZONE00_STARTPIXEL + 2n, DEADZONE0n_STOPPIXEL = DEADZONE00_STOPPIXEL + 2n (n = 0..2)
    //  * ADC_TX1Point + 2i and ADC_TY1Point + 2i, i = 0..3 (8 consecutive float children of ADC_Dynamic)
    //  * P_ZGP_CMD_LED1_SET_MASK + 0..15 and P_ZGP_CMD_LED1_STATUS + 0..3 (children of P_ZGP_CMD; must exist or LoadLEDSequenceTask fails)
    //  * NW_PARAM_FROMX1 + 0..7 and NW_PARAM_TOX1 + 0..7 (X,Y interleaved, children of NW_TOUCH_PARAM)
    //  * literals used as ids: camera node child 20 (uint16 shutter, read as (ushort)setting.Value) and 116
    //    (14-byte pixmap -> PIXMAP = 116); id_BBScratch children 142..157 and 174..177; parent 70 child 108.
    //    Named members below start at 300 so they never collide with those literals.
    public enum ChildNode
    {
        ACTIVE_AREA_HEIGHT = 300, ACTIVE_AREA_OFFSET_X = 301, ACTIVE_AREA_OFFSET_Y = 302, ACTIVE_AREA_WIDTH = 303, ADC_ActiveXVal = 304,
        ADC_ActiveYVal = 305, ADC_TX1Point = 306, ADC_TY1Point = 307, ANGLE_AP_HI = 314, ANGLE_AP_LO = 315,
        AmbientCorrectionMode = 316, BMRD_DCPD_RX1RF_CUTOFF = 317, BOOTM_W_TIMEOUT_T = 318, BOUNDARY1_HI = 319, BOUNDARY1_LO = 320,
        BOUNDARY2_HI = 321, BOUNDARY2_LO = 322, BOUNDARY3_HI = 323, BOUNDARY3_LO = 324, BW_ACTIVE_AREA_X = 325,
        BW_ACTIVE_AREA_Y = 326, CAMERA_COUNT = 327, CAM_CD_CC0 = 328, CAM_CD_CC1 = 329, CAM_CD_CC2 = 330,
        CAM_CD_CC3 = 331, CAM_CD_CC4 = 332, CAM_CD_CC5 = 333, CAM_CD_CC6 = 334, CAM_CD_R = 335,
        CAM_CD_X = 336, CAM_CD_Y = 337, CAM_COEFFICIENT_A = 338, CAM_COEFFICIENT_B = 339, CAM_COEFFICIENT_D = 340,
        CAM_COEFFICIENT_E = 341, CAM_COEFFICIENT_G = 342, CAM_POSITION_X = 343, CAM_POSITION_Y = 344, CAM_ROTATION_A = 345,
        CAM_ROTATION_B = 346, CAM_ROTATION_R = 347, CMD_OPERATE_NITRO_PHYSICALLY = 348, CP_LABEL_CURRENT_PENMODE = 349, C_ACTIVE_AREA_X = 350,
        C_ACTIVE_AREA_Y = 351, C_BOARD_RANGE_X = 352, C_DISPLAY_RANGE_X = 353, C_DISPLAY_RANGE_Y = 354, CameraApertureIdxBottomRight = 355,
        CameraApertureIdxTopLeft = 356, CameraDeadzone10 = 357, CameraDeadzone11 = 358, CameraDeadzone20 = 359, CameraDeadzone21 = 360,
        CameraDeadzone30 = 361, CameraDeadzone31 = 362, CameraReflection = 363, DEADZONE00_STARTPIXEL = 364, DEADZONE00_STOPPIXEL = 365,
        DEADZONE01_STARTPIXEL = 366, DEADZONE01_STOPPIXEL = 367, DEADZONE02_STARTPIXEL = 368, DEADZONE02_STOPPIXEL = 369, DEADZONE_LEFT_HIGH = 370,
        DEADZONE_LEFT_LOW = 371, DEADZONE_RIGHT_HIGH = 372, DEADZONE_RIGHT_LOW = 373, DEADZONE_TOP_HIGH = 374, DEADZONE_TOP_LOW = 375,
        DRAW_TEST_X1 = 376, DRAW_TEST_X2 = 377, DRAW_TEST_X3 = 378, DRAW_TEST_X4 = 379, DRAW_TEST_Y1 = 380,
        DRAW_TEST_Y2 = 381, DRAW_TEST_Y3 = 382, DRAW_TEST_Y4 = 383, DRIVER_INFO_BUILDVERSION = 384, DRIVER_INFO_MAJORVERSION = 385,
        DRIVER_INFO_MINORVERSION = 386, DRIVER_INFO_PATCHVERSION = 387, EDGE_LEFT = 388, EDGE_RIGHT = 389, FIRMWARE_INFO_BUILDVERSION = 390,
        FIRMWARE_INFO_MAJORVERSION = 391, FIRMWARE_INFO_MINORVERSION = 392, FIRMWARE_INFO_PATCHVERSION = 393, FUNNEL_CALIBRATION_MODEL_NUMBER = 394, INFRARED_isp_gain = 395,
        INFRARED_isp_shutterTime = 396, KNIFE_WAVEFORM = 397, MAX_X_COORDINATE = 398, MAX_Y_COORDINATE = 399, MODE = 400,
        MODEL_0 = 401, MODEL_1 = 402, MODEL_NUMBER = 403, NITRO_EDGE_ENABLE_FLAG = 404, NN_DEVICE_INFO_SET_CALIB_DATE = 405,
        NW_CAL_FACTORY_TEMPERATURE = 406, NW_CF_FACTORY_TEMPERATURE = 407, NW_MAX_MAXDEVX = 408, NW_MAX_MAXDEVY = 409, NW_PARAM_FROMX1 = 410,
        NW_PARAM_TOX1 = 418, Nc_PixelsPerCamera = 426, ON_OperationMode = 427, PANEL_HEIGHT = 428, PANEL_WIDTH = 429,
        PEN_0KEY = 430, PEN_1KEY = 431, PEN_WAVEFORM = 432, PIXMAP = 116, PNIC_AlphaCoefficient = 433,
        PNIC_BetaCoefficient = 434, PNIC_CameraPosX = 435, PNIC_CameraPosY = 436, PNIC_DeltaCoefficient = 437, PNIC_EpsilonCoefficient = 438,
        PNIC_GammaCoefficient = 439, PNIC_OAR = 440, PNIC_OmegaCoefficient = 441, PNIC_PhiCoefficient = 442, PNIC_SigmaCoefficient = 443,
        PRM_LCD_HEIGHT = 444, PRM_LCD_WIDTH = 445, PSI_CORRECTION = 446, PSI_RATE = 447, P_ZGP_CMD_LED1_SET_MASK = 448,
        P_ZGP_CMD_LED1_STATUS = 464, PentrayEnabled = 468, SERIAL_NUMBER = 469, SETTINGS_HARDWARE_FIRMWARE_VERSION = 470, SETTING_CAM_RETICULE_SELECT_FLAGS = 471,
        SETTING_CXC_PROD_DATE = 472, SETTING_FPGA_PRODUCTIONDATE = 473, SETTING_LINEARISE_COEFF_0 = 474, SETTING_REVISION = 475, SETTING_SORAKA_PROD_DATE = 476,
        SETTING_USB_PRODUCT_ID = 477, SETTING_USB_REV = 478, SETTING_USB_RNDIS_DRIVER_MODE = 479, SETTING_USB_VENDOR_ID = 480, SS_ScreenHeightInMM = 481,
        SS_ScreenWidthInMM = 482, START_APERTURE = 483, STOP_APERTURE = 484, TOTAL_PIXELS = 485, TOUCH0_X_HIGH_CUTOFF = 486,
        TUCH_CTRL_CNODE_REP_TYPE = 487, VALID_RESOLUTION_X = 488, VALID_RESOLUTION_Y = 489, VDEVICE_CD_TRIGGER_PERCENTAGE = 490, VDPANEL_CD_ACTIVEAREAX = 491,
        VDPANEL_CD_ACTIVEAREAY = 492, VDPANEL_CD_ACTIVEOFFSETX = 493, VDPANEL_CD_ACTIVEOFFSETY = 494, VDPANEL_CD_X = 495, VDPANEL_CD_Y = 496,
        VRECALIBRATION_CD_NITROENABLED = 497, ZAXIS_NOISE_COEFFICIENT_A = 498, ZAXIS_NOISE_COEFFICIENT_B = 499, ZAXIS_NOISE_COEFFICIENT_C = 500, ZAXIS_NOISE_COEFFICIENT_D = 501,
        ZAXIS_PSF_COEFFICIENT_A = 502, ZAXIS_PSF_COEFFICIENT_B = 503, ZAXIS_PSF_COEFFICIENT_C = 504, id_ADCC_Add_Outlier_Distance = 505, id_ADCC_Add_Outlier_To_Sensor_Distance = 506,
        id_ADCC_Calib_Accept_Criteria = 507, id_ADCC_Sensor_Offset_X = 508, id_ADCC_Sensor_Offset_Y = 509, id_ADCC_Sensor_Priority_Thresh = 510, id_ADCC_Sensor_Scale_X = 511,
        id_ADCC_Sensor_Scale_Y = 512, id_ADCC_Supported_Features = 513, id_BBAutoTargetBrightness = 514, id_BBBrightness = 515, id_BBFixedBrightness = 516,
        id_BBMaxSearchSpeed = 517, id_CamBBImmatExposureTime = 518, id_CamNDOutThresh = 519, id_CamNDQuality = 520, id_ImmatThreshMax = 521,
        id_ImmatThreshMin = 522, id_Onboard_Processing = 523, id_ToMindTime = 524, id_TrackingAlgoEnable = 525, id_TrackingEnable = 526,
        id_TrackingFlickRejectionTime = 527, id_TrackingMaxFlickDistance = 528, id_TrackingMergeTime = 529, id_TrackingMinDistance = 530, id_TrackingTime = 531,
        calibration_state = 532, click_force = 533, controller_id = 534, correction_force_mm = 535, global_gain = 536,
        global_mode = 537, impact = 538, max_amplitude = 539, omniphase_mode = 540, orientation = 541,
        queue_length = 542, resonant_gain = 543, resonant_trapezoid = 544, sequence_order = 545, sharpness = 546,
        solidness = 547
    }

    // XmlSetting switches on the short names, DurianSetting on the e* names: aliases with equal values
    public enum TypeSpec { eUint8 = 0, eInt8 = 1, eUint16 = 2, eInt16 = 3, eUint32 = 4, eInt32 = 5, eFloat32 = 6, eBinPixMap = 7, eBinSequenceStep = 8,
                           UInt8 = eUint8, Int8 = eInt8, UInt16 = eUint16, Int16 = eInt16, UInt32 = eUint32, Int32 = eInt32, Float = eFloat32, PixMap = eBinPixMap, Sequence = eBinSequenceStep }
    // DurianSetting tests eRom/eBoth, SettingsPanel switches on BOTH/ROM/RAM for the SAME value -> aliases REQUIRED; XmlSetting returns MemNone
    public enum MemLocation { MemNone = 0, RAM = 1, ROM = 2, BOTH = 3, eRom = ROM, eBoth = BOTH }
    // SaveSettingsTask passes BINARY/XML into DurianDevice.SaveSettings, which switches on FORMAT_* -> aliases REQUIRED
    public enum SettingFileFormat { FORMAT_BINARY = 0, FORMAT_XML = 1, BINARY = FORMAT_BINARY, XML = FORMAT_XML }
    // Loops cast 0..4 to ScopeType (4 "page 0" types); SaveScopeImageTask uses NORMAL/TRIGGER/NO_AMBIENT/AMBIENT_ONLY/LED as distinct
    // Dictionary keys; PuckSetupTask loops 0..SCOPESTYPE_MAXSCOPES-1 and treats FINGER/STYLUS specially; RecordPenScopesPanel switches on eScope*.
    public enum ScopeType { SCOPE_NORMAL = 0, SCOPE_TRIGGER = 1, SCOPE_NO_AMBIENT = 2, SCOPE_AMBIENT_ONLY = 3, SCOPE_LED = 4,
                            SCOPESTYPE_FINGER = 5, SCOPESTYPE_STYLUS = 6, SCOPESTYPE_MAXSCOPES = 7,
                            eScopeConf = 8, eScopeTarg = 9, eScopeMask = 10, eScopeAcne = 11, RAW = SCOPE_NORMAL }
    public enum ReportMode { CALIBRATION, HAPTRIBO_DATA_PACKETS, NW_REPORT_Y_PACKETS, OFFSCREEN_TOUCHES, RM_ANGLES_mode, RM_OFFSCREEN_mode, RM_YPACKET_mode, RSTACK, STA_SEND_Y_PACKET, X_PACKET, rptModeR }
    // SBRPenTrayTestTask compares with (Parameter)8 -> that must be the I2C-read reply (READ_I2CPORT = 8)
    public enum Parameter { BULK = 1, GET_USE_EDGES_BETWEEN = 2, NW_GET_MOUSE = 3, PROCESS_WAVEFORM = 4, PEN_PRESSURE = 5, I2C_PORT = 6, WRITE_I2CPORT = 7, READ_I2CPORT = 8 }
    public enum DurianParamType { BOOL, BYTE, UINT16, UINT32, SBYTE, INT16, INT32, FLOAT32, DPTByte = BYTE }
    public enum CameraType { KF, RETICULE }
    public enum ErrorCode { NW_ECODE_NONE = 0 }             // compared with the error argument of parameter/settings callbacks
    public enum SettingError { NN_ERROR_NO_ERROR = 0 }
    public enum DurianError { Success = 0, CancelledError = 1, DS_DRIVER_HWERROR = 2, DS_DRIVER_HWERROR_CAMSATURATED = 3 }  // only printed / passed to FinishTask
    public enum SystemDateChild { NW_SYSTEM_DATE_VALUE = 1, NW_FACTORY_DATE = 2, NW_INTEGRATION_DATE = 3 }  // cast to ChildNode: uint32 children of NW_SYSTEM_DATE
    public enum SigmaSureValueType { SIGMA_SURE_VALUE_TYPE_UNKNOWN, SIGMA_SURE_VALUE_TYPE_RECORD, SIGMA_SURE_VALUE_TYPE_STRING, SIGMA_SURE_VALUE_TYPE_DOUBLE, SIGMA_SURE_VALUE_TYPE_INTEGER, SIGMA_SURE_VALUE_TYPE_BOOL }
    public enum OffscreenModes { OM_NORMAL, OM_ENGINEERING }                 // cast to uint for NW_SetOffscreenMode
    public enum OffscreenTriangulationMode { TM_OFF, TM_FAST }               // cast to uint for NW_SetOffscreenMode
    public enum OperationMode { OM_PEN_MODE = 1 }                           // compared with the uint8 RESN_OperationModeSet/ON_OperationMode
    public enum TopLeftCamFlag { TOP_CAM = 1, LEFT_CAM = 2 }                // cast to short (bit flags)
    public enum TopRightCamFlag { RIGHT_CAM = 4 }
    public enum BottomCamFlag { BOTTOM_CAM = 8 }
    // NOT an enum: YPacket.nStatus is a byte that is compared both with literal 3 and with these constants
    public static class YPacketStatus { public const byte YP_STATUS_SINGLETOUCH_DOWN = 1; public const byte YP_STATUS_SINGLETOUCH_STILLDOWN = 2; }

    // ===== structs =====
    public struct DurianParam { public DurianParamType eType; public byte[] aParam; }   // aParam >= 4 bytes (BitConverter.ToUInt32/ToSingle at 0)
    public struct DeviceModel
    {
        public enum Filter { VENDOR_ID, PRODUCT_ID, VERSION_NUMBER, USAGE, USAGE_PAGE, DRIVER_USAGE, DRIVER_USAGE_PAGE }
        public struct Interface { public ushort Usage, UsagePage; public byte ReadHeader, WriteHeader; }   // type name free
        public string Name;                                   // becomes IDevice.Name; used as key into Context["models"]
        public uint Model, ProtocolVersion, BootloaderVersion, VendorId, ProductId, VersionNumber;  // assigned from uint? .Value
        public Interface Device, Driver;                      // must be FIELDS (code assigns model.Device.Usage = ...)
        public void EnableFilter(Filter f) { }                   // record only
    }
    public struct UsbDevice { }                               // only passed by ref
    public struct Checksum { public uint nRAMChecksum, nROMChecksum, nCalcRAMChecksum, nCalcROMChecksum; }   // only logged
    public struct ScopeStats { public uint Average; }         // assigned into uint[] -> uint (or narrower unsigned)
    public struct YPacket { public byte nStatus; public byte nContactId; public ushort nX, nY; }   // nX/nY in 0..32767; nStatus 1=down 2=drag 3=up
    public struct ZPacket { public ushort nStatus; public byte nContactId; public ushort nX, nY; }  // nStatus holds Touch_State_t values
    [StructLayout(LayoutKind.Sequential)]
    public struct RPacket   // nCamera < 6, nTouchCount < 6, arrays >= nTouchCount (>= 1); Marshal.SizeOf is called on it
    {
        public uint nCamera, nTimeStamp, nTouchCount;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public float[] afTouchLeadingEdge, afTouchTrailingEdge;
    }
    public struct OffscreenTouch { public float fX, fY; public byte nStatus, nContactId; }        // fX/fY normalised 0..1; nStatus 1=down 2=move 3=up
    public struct TimestampedAnglesPacket { public uint nTimestamp; public byte nCamera; public uint nTouchCount; public AnglesPacketTouch[] aTouch; }  // nCamera must convert to int
    public struct AnglesPacketTouch { public double dLeadingEdge, dTrailingEdge; }
    public struct AnglesPacket { }                            // only `new TouchScreen.AnglesPacket[6]`
    public struct ShortCoordinate { }                         // only as LineariseSettings.lmTrim element
    public struct FloatCoordinate { }                         // only as HedgehogSettings.afPinCoords element
    public struct Diagnostics { public DspDiagnostics DSP; }
    public struct DspDiagnostics { public float nTemperature; }   // type name free; numeric, used in float arithmetic
    public struct TriangulationError
    {
        public float fErrorAvg, fErrorMax, fErrorTopCams, fErrorBottomCams, fErrorLeftCams, fErrorRightCams;
        public byte nErrorMaxCamera;    // used as shift count and passed as short -> byte/short
        public byte nUsedCameras;       // `int used = nUsedCameras ^ 15` -> must convert implicitly to int
    }

    // ===== delegates (signatures fixed by the handlers assigned to them) =====
    public delegate void MessageCallback(IntPtr messagePtr, int length);        // UTF-16, length in chars (Marshal.PtrToStringUni)
    public delegate void FileCallback(IntPtr filenamePtr, int filenameLength, IntPtr extensionPtr, int extensionLength, IntPtr bufferPtr, int bufferLength);
    public delegate void ParameterDataCallback(uint deviceId, Parameter parameter, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] data, uint size, uint error);
    public delegate void ScopeDataCallback(uint deviceId, byte camera, byte led, ScopeType scopeType, uint length, uint[] data);
    public delegate void ScopeChangeCallback(uint deviceId, uint camera, uint led, ScopeType scopeType, [MarshalAs(UnmanagedType.I1)] bool on);
    public delegate void SettingsDataCallback(uint deviceId, bool driver, uint parentId, uint childId, uint error);
    public delegate void CommitCallback(uint deviceId, bool driver, uint error);
    public delegate void ForceAllSettingsCallback(uint deviceId, bool driver, uint error);
    public delegate void LoadFactoryDefaultsCallback(uint deviceId, bool driver, uint error);
    public delegate void DeviceConnectedCallback(uint deviceId);
    public delegate void DeviceDisconnectedCallback(uint deviceId);
    public delegate void DeviceAddedCallback(uint deviceId);
    public delegate void DeviceRemovedCallback(uint deviceId);
    public delegate void DeviceInfoCallback(uint deviceId, ref Diagnostics diagnostics, uint size, uint error);
    public delegate void CameraUpdateCallback(uint deviceId, uint error);
    public delegate void ChecksumCallback(uint deviceId, [MarshalAs(UnmanagedType.I1)] bool match, ref Checksum checksum);
    public delegate void YPacketDataCallback(uint deviceId, YPacket[] packets, uint numTouches, ref TriangulationError error);
    public delegate void ZPacketDataCallback(uint deviceId, ZPacket[] packets, uint timestamp, uint numTouches);
    public delegate void RPacketDataCallback(uint deviceId, RPacket[] packets);
    public delegate void OffscreenTouchCallback(uint deviceId, ref OffscreenTouch touch);
    public delegate void TimestampedAnglesDataCallback(uint deviceId, ref TimestampedAnglesPacket packet);
}

namespace Durian.Interop
{
    public enum TouchScreenError : uint { TS_TOUCHSCREEN_OK = 0, TS_ABORTED = 2, TS_TIMEOUT = 50 }
    public delegate void CompleteCallback(uint deviceId, uint error, TS.DurianParam[] errorBuffer, uint errorBufferSize);
    public delegate void ExceptionCallback(uint deviceId, uint error, TS.DurianParam[] errorBuffer, uint errorBufferSize);
}
