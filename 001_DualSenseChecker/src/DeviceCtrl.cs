/*
 * Drives one HID game controller for a test tool. It opens two handles to the same device path,
 * reads firmware and identity data through feature reports, and derives model, generation and
 * input-report layout from the firmware's packed hardware word. Test commands go out as a
 * SET_TEST_COMMAND feature report. Their results are polled back, sometimes in 56-byte chunks,
 * under a lock that every instance shares. A reader thread queues CRC-checked input reports, a
 * second thread forwards them to a list that callers read, and optional CSV logging records every
 * report kind with one shared row counter.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Windows.Forms;
using Utility;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace DualSense_Checker
{
    /// <summary>
    /// DS5コントローラ情報を扱うクラス.
    /// </summary>
    public class DeviceCtrl
    {
        #region Const

        /// <summary>
        /// Firmware version from which ValidUpdateVersion reports true. It is compared as a whole
        /// 32-bit number against MainFwVersion, so 0x0001006D passes and 0x0001006C does not.
        /// </summary>
        public const uint BOND_VERSION_NEW_UPDATER = 0x0001006D;
        /// <summary>
        /// Masks over the 32-bit HwInfo word. Bits 16 to 23 give the variation, bits 8 to 15 the
        /// generation, bits 0 to 5 the trial, and the low 16 bits the model number that the
        /// tracability checks compare. For HwInfo 0x00040311 the properties below yield variation
        /// 4, generation 3, trial 0x11 and model 0x0311.
        /// </summary>
        public const uint HW_INFO_MODEL_MASK = 0x0000FFFF;
        public const uint HW_INFO_VARIATION_MASK = 0x00FF0000;
        public const uint HW_INFO_GENERATION_MASK = 0x0000FF00;
        public const uint HW_INFO_TRIAL_MASK = 0x0000003F;
        public const uint HW_INFO_ALL_MASK = 0x00FFFF3F;
        /// <summary>
        /// Keeps bits 6 to 15 of the firmware HwVersion for the HwVersion property and drops the
        /// low six bits, so a raw 0x1234 reads as 0x1200.
        /// </summary>
        public const uint HW_VER_MASK = 0xFFC0;
        /// <summary>
        /// Keeps only the top four bits of SwSeries for SwSeriesInfo, so 0x3456 becomes 0x3000.
        /// </summary>
        public const uint SW_SERIES_MASK = 0xF000;
        /// <summary>
        /// Sizes of the fixed identity buffers. The constructor allocates the FwInfo arrays with
        /// these lengths, and each reader copies exactly that many bytes from a test-command reply
        /// into them, so a reply field and its buffer must keep the same size or Array.Copy throws.
        /// </summary>
        public const int PCBAID_FULL_LENGTH = 24;
        private const int SERIAL_NUMBER_LENGTH = 32;
        public const int ASSEMBLE_PARTS_INFO_LENGTH = 32;
        private const int BATTERY_BARCODE_LENGTH = 32;
        private const int VCM_BARCODE_LENGTH = 32;
        private const int DEVICE_INFO_LENGTH = 12;
        private const int IR_IC_FW_VER_LENGTH = 10;
        private const int IR_IC_FW_BL_LENGTH = 8;
        private const uint BT_MAGIC_NUMBER = 48250172;
        /// <summary>
        /// Input-report count passed to HidD_SetNumInputBuffers for the reading handle when the
        /// device is opened.
        /// </summary>
        private const uint INPUT_REPORT_BUFFER_SIZE = 128;

        #endregion

        #region Field

        /// <summary>
        /// Handle for feature and output reports. ConnectingFlag and every overload without an
        /// explicit handle parameter use it.
        /// </summary>
        private SafeFileHandle m_hHidDeviceObject;
        /// <summary>
        /// Second handle to the same device path. Only ReadThread's blocking ReadFile loop and the
        /// buffer-count call in HidDeviceOpen use it, so input reading stays apart from the feature
        /// and output traffic on the first handle.
        /// </summary>
        private SafeFileHandle m_hHidDeviceObjectInputReport;
        /// <summary>
        /// The reader thread fills m_InputReportList. The display thread moves batches from there
        /// into m_InputReportList2. HidDeviceOpen and ReStartReadInputReport start both, and
        /// HidDeviceClose and StopReadInputReport abort both.
        /// </summary>
        private Thread m_readThread;
        private Thread m_showInputReportThread;
        private DeviceInfo m_DeviceInfo;
        private FirmwareInfo m_FwInfo;
        /// <summary>
        /// Byte position of each input-report field for the current connection, filled by
        /// SetInputReportOffset. It is not written for PBL, SBL, DFU or unknown models, so there it
        /// keeps earlier values, all zero on a fresh instance.
        /// </summary>
        private InputReportOffsetVal m_inputReportOffset;
        /// <summary>
        /// Raw queue that the reader thread appends to under a lock on this list.
        /// ShowInputReportThread copies and clears it in one locked step.
        /// </summary>
        private List<byte[]> m_InputReportList;
        /// <summary>
        /// Accumulated batches for consumers. The display thread locks on the list object itself,
        /// so replacing it through InputReportList2 also changes the object that later locks use.
        /// </summary>
        private List<byte[]> m_InputReportList2;
        /// <summary>
        /// Count of Bluetooth input reports whose CRC check failed. The reader thread raises it and
        /// ClearCrcErrorCount resets it.
        /// </summary>
        private int m_CrcErrorCount;
        private bool m_ResetFlag;
        private int m_SelectTabIndex;
        private StreamWriter m_logWriter;
        /// <summary>
        /// Row number shared by all four log kinds. Each logged row takes the next value, and
        /// LogStart resets it to zero.
        /// </summary>
        private ulong m_reportCount;
        /// <summary>
        /// Performance-counter tick of the last input report written while interval logging is on.
        /// Zero means nothing has been written yet, which lets the first report through regardless
        /// of the interval.
        /// </summary>
        private ulong m_startCnt;
        private bool m_isInputReportLog;
        private bool m_isOutputReportLog;
        private bool m_isSetFeatureReportLog;
        private bool m_isGetFeatureReportLog;
        /// <summary>
        /// In interval mode an input report is logged only when m_interval milliseconds have passed
        /// since the last logged one. Output and feature reports are never throttled.
        /// </summary>
        private bool m_isInterval;
        private ushort m_interval;
        /// <summary>
        /// Sequence counter for Bluetooth PPR output reports. Only its low four bits reach the
        /// frame, because the value is shifted into the upper nibble of a byte.
        /// </summary>
        private byte m_btSeq4;

        /// <summary>
        /// Static, so test-command exchanges from every DeviceCtrl instance are serialised, not
        /// only those on one device. Holding it keeps a command and the result polls that answer it
        /// from interleaving with another command's traffic.
        /// </summary>
        private static object m_testCmdLock = new object();
        /// <summary>
        /// Folders under the executable's directory with a trailing backslash. LogStart creates the
        /// log folder when it is missing and appends the file name directly.
        /// </summary>
        private static readonly string LOG_DIR_PATH = Application.StartupPath + "\\Log\\";
        private static readonly string MIC_DIR_PATH = Application.StartupPath + "\\MicData\\";

        #endregion

        #region Enum

        /// <summary>
        /// CRCオフセット値.
        /// </summary>
        public enum CrcOffset
        {
            /// <summary>
            /// Byte positions where the Bluetooth branch of SendFeatureReport writes the CRC when
            /// the caller passes an offset instead of using the default last four bytes.
            /// SET_BT_CONTROL evaluates to 44, so that report's CRC fills bytes 44 to 47 and covers
            /// the prefix byte plus bytes 0 to 43.
            /// </summary>
            SET_CALIBRATION_COMMAND = 6,   ///< SetCalibrationCommandフィーチャレポートのCRCベースオフセット
            SET_BT_CONTROL = 10 + 34,
        };

        /// <summary>
        /// アダプティブトリガー L/R選択.
        /// </summary>
        public enum AdaptiveTriggerCtrlLR
        {
            /// <summary>
            /// L is bit 0 and R is bit 1, so BOTH equals L | R. GetVcmBarcode reads both sides when
            /// given BOTH, and Type2TracabilityInfoRead sends the value as its single parameter
            /// byte.
            /// </summary>
            NONE = 0,
            L = 1,
            R = 2,
            BOTH = 3,
        };

        /// <summary>
        /// 振動モード判別用値.
        /// </summary>
        public enum BondValidFlag0
        {
            B_C_VIBRATION = 0,
            PCM_B_C_VIBRATION_SWITCH = 1,
            AT_RIGHT = 2,
            AT_LEFT = 3,
            HEADPHON_VOLUME = 4,
            SPEAKER_VOLUME = 5,
            MIC_VOLUME = 6,
            AUDIO_CONTROL = 7,
        };

        public enum BondValidFlag1
        {
            MUTE_LED_CONTROL = 0,
            POWER_SAVE_MUTE_CONTROL = 1,
            LED_CONTROL = 2,
            LED_RELEASE = 3,
            USER_ASSIGN_LED_CONTROL = 4,
            VCM_LPF_ON_OFF = 5,
            HAPTIC_VOLUME = 6,
            AUDIO_CONTROL2 = 7,
        };

        public enum BondValidFlag2
        {
            LED_BRIHTNESS_CONTROL = 0,
            LIGHTBAR_SETUP_CONTROL = 1,
        };

        public enum BuiltInMicCalibDataCmdStatus
        {
            STATUS_OK = 0x01,
        };

        /// <summary>
        /// センサー校正アクション
        /// </summary>
        public enum CalibActionId
        {
            START = 0x01,
            STOP = 0x02,
            MEASURE = 0x03,
            START_W_O_FLASH_WRITE = 0x11,
            STOP_W_O_FLASH_WRITE = 0x12,
        };

        /// <summary>
        /// Test用パラメータID.
        /// </summary>
        public enum TestParam
        {
            AT_ENABLE = 0x00,
            AT_DISABLE = 0x5a,
            AT_MAGIC_1 = 0x6c,
            AT_MAGIC_2 = 0x93,
            AT_MAGIC_3 = 0x72,
            AT_MAGIC_4 = 0x80,
        };

        /// <summary>
        /// 使用コントローラ列挙型.
        /// </summary>
        public enum Model
        {
            /// <summary>
            /// Members after SPIDER_PBL take consecutive values from 1 in declaration order, and
            /// UNKNOWN is fixed at -1. ConnectedDevice maps hardware data to these members, and
            /// DeviceName builds display text from the member name itself, so renaming a member
            /// changes what the user sees.
            /// </summary>
            SPIDER_PBL = 0,

            BOND_PROTO_5_0,
            BOND_PROTO_5_1,
            BOND_EVT_1_0,
            BOND_EVT_2_0,
            BOND_DVT_0_5,

            BOND_FINAL_DESIGN_PBL,
            BOND_B2_PBL,

            BOND_SPIDER_EVA_1_SBL,
            BOND_SPIDER_EVA_1_MAIN,

            BOND_SPIDER_EVA_2_SBL,
            BOND_SPIDER_EVA_2_MAIN,

            BOND_D_EVT_3_0_SBL,
            BOND_D_EVT_3_0_MAIN,

            BOND_D_DVT_1_0_SBL,
            BOND_D_DVT_1_0_MAIN,

            BOND_D_EVT_4_0_SBL,
            BOND_D_EVT_4_0_MAIN,

            BOND_SPIDER_EVA_3_SBL,
            BOND_SPIDER_EVA_3_MAIN,

            BOND_D_DVT_2_0_PRE_SBL,
            BOND_D_DVT_2_0_PRE_MAIN,

            BOND_D_DVT_2_0_SBL,
            BOND_D_DVT_2_0_MAIN,

            BOND_D_DVT_2_5_SBL,
            BOND_D_DVT_2_5_MAIN,

            BOND_F_EVT_1_0_SBL,
            BOND_F_EVT_1_0_MAIN,

            BOND_F_EVT_2_0_SBL,
            BOND_F_EVT_2_0_MAIN,

            BOND_F_EVT_3_0_SBL,
            BOND_F_EVT_3_0_MAIN,

            BOND_F_DVT_1_0_SBL,
            BOND_F_DVT_1_0_MAIN,

            BOND_F_DVT_1_1_SBL,
            BOND_F_DVT_1_1_MAIN,

            BOND_F_DVT_1_2_SBL,
            BOND_F_DVT_1_2_MAIN,

            BOND_F_DVT_2_0_SBL,
            BOND_F_DVT_2_0_MAIN,

            BOND_F_DVT_2_1_SBL,
            BOND_F_DVT_2_1_MAIN,

            BOND_F_DVT_2_2_SBL,
            BOND_F_DVT_2_2_MAIN,

            BOND_F_DVT_3_0_SBL,
            BOND_F_DVT_3_0_MAIN,

            BOND_PVT_1_0_SBL,
            BOND_PVT_1_0_MAIN,

            BOND_PVT_2_0_SBL,
            BOND_PVT_2_0_MAIN,

            BOND_MP_SBL,
            BOND_MP_MAIN,

            BOND_MP_VA2_SBL,
            BOND_MP_VA2_MAIN,

            BOND_MP_VA3_SBL,
            BOND_MP_VA3_MAIN,

            BOND_MP_VA4_SBL,
            BOND_MP_VA4_MAIN,

            BOND_B2_EVT_1_0_SBL,
            BOND_B2_EVT_1_0_MAIN,

            BOND_B2_EVT_2_0_SBL,
            BOND_B2_EVT_2_0_MAIN,

            BOND_B2_EVT_2_1_SBL,
            BOND_B2_EVT_2_1_MAIN,

            BOND_B2_EMS1_DVT1_0_SBL,
            BOND_B2_EMS1_DVT1_0_MAIN,

            BOND_B2_EMS2_DVT1_0_SBL,
            BOND_B2_EMS2_DVT1_0_MAIN,

            BOND_B2_EMS1_DVT2_0_SBL,
            BOND_B2_EMS1_DVT2_0_MAIN,

            BOND_B2_EMS2_DVT2_0_SBL,
            BOND_B2_EMS2_DVT2_0_MAIN,

            BOND_B2_EMS2_DVT1_5_SBL,
            BOND_B2_EMS2_DVT1_5_MAIN,

            BOND_B2_EMS1_PVT1_0_SBL,
            BOND_B2_EMS1_PVT1_0_MAIN,

            BOND_B2_EMS2_PVT1_0_SBL,
            BOND_B2_EMS2_PVT1_0_MAIN,

            BOND_B2_EMS1_PVT1_1_SBL,
            BOND_B2_EMS1_PVT1_1_MAIN,

            BOND_B2_EMS2_PVT1_1_SBL,
            BOND_B2_EMS2_PVT1_1_MAIN,

            BOND_B2_EMS1_MP_SBL,
            BOND_B2_EMS1_MP_MAIN,

            BOND_B2_EMS2_MP_SBL,
            BOND_B2_EMS2_MP_MAIN,

            BOND_UNKNOWN_SBL,
            BOND_UNKNOWN_MAIN,

            BOND_DFU,
            SPIDER_UNKNOWN_PBL,
            UNKNOWN = -1,
        };

        /// <summary>
        /// 使用コントローラタイプ列挙型.
        /// </summary>
        public enum ModelType
        {
            BOND = 0,
            UNKNOWN,
        };

        /// <summary>
        /// デバイス情報.
        /// </summary>
        public struct DeviceInfo
        {
            /// <summary>
            /// Filled by SetDeviceInfo from the HID attributes and capabilities. The report byte
            /// lengths here bound every send, and GetFeatureReport accepts only buffers of exactly
            /// FeatureReportByteLength.
            /// </summary>
            public string DeviceName;
            public ushort VendorID;
            public ushort ProductID;
            public ushort VersionNo;
            /// <summary>
            /// Zero on a fresh instance. Until SetDeviceInfo succeeds, every send is rejected for
            /// being longer than the device length and every feature read is rejected for a length
            /// mismatch.
            /// </summary>
            public ushort InputReportByteLength;
            public ushort OutputReportByteLength;
            public ushort FeatureReportByteLength;
            /// <summary>
            /// True for a USB connection. False selects the Bluetooth framing and CRC in
            /// SendOutputReport and SendFeatureReport, the CRC check in ReadThread and the shifted
            /// offsets in SetInputReportOffset.
            /// </summary>
            public bool USB;
            public string strContainerId;
            public string strLocationInfo;
            public string AtSerialNoLeft;
            public string AtSerialNoRight;
            public string AtMotorInfoLeft;
            public string AtMotorInfoRight;
        };

        /// <summary>
        /// Firmware Information.
        /// </summary>
        public struct FirmwareInfo
        {
            /// <summary>
            /// Decoded from GET_FIRM_INFO and the system test commands. The byte-array members are
            /// allocated once in the constructor and filled in place by Array.Copy, so the struct
            /// copy returned by the FwInfo getter still shares those arrays.
            /// </summary>
            public string BuildDate;
            public string BuildTime;
            public ushort FwType;
            public ushort SwSeries;
            /// <summary>
            /// Packed hardware word that Variation, Generation, Trial and HwInfoModel split with
            /// the HW_INFO masks. ConnectedDevice, IsBtPpr and the tracability checks all depend on
            /// it.
            /// </summary>
            public uint HwInfo;
            public uint MainFwVersion;
            public byte[] DeviceInfo;
            public ushort UpdateVersion;
            public byte UpdateImageInfo;
            public uint SblFwVersion;
            public uint DspFwVersion;
            public uint SpiderDspFwVersion;
            /// <summary>
            /// 48-bit PCBA-ID from the older read. PcbaIdFull holds the 24-byte form, which is used
            /// instead when DoesEnableNewTracabilityInfo is true.
            /// </summary>
            public ulong PcbaId;
            public byte[] PcbaIdFull;
            public ulong UniqueId;
            public ulong BdMacAddress;
            public uint BtPatchVersion;
            public ushort HwVersion;
            public uint    SwVersion;
            public ushort  SubSwVersion;
            public ushort  BcdDevRel;
            public uint    CodeSize;
            public byte[]  IrIcFwVersion;
            public byte[]  IrIcBootloaderVersion;
            public byte[] SerialNumber;
            public byte[] AsemblePartsInfo;
            public byte[] BatteryBarcode;
            public byte[] VcmRightBarcode;
            public byte[] VcmLeftBarcode;
            /// <summary>
            /// Human-readable outcome of GetIndividualDataVerifyStatus, or a fixed text when that
            /// check is not run.
            /// </summary>
            public string IndividualDataVerifyStatus;
        };

        /// <summary>
        /// Input Reportオフセット値.
        /// </summary>
        public struct InputReportOffsetVal
        {
            /// <summary>
            /// Byte index of each input-report field within a report as read, with the report ID at
            /// index 0. SetInputReportOffset shifts every field by the Bluetooth header size.
            /// </summary>
            public byte reportId;
            public byte seqTag;
            public byte analogStickLX;
            public byte analogStickLY;
            public byte analogStickRX;
            public byte analogStickRY;
            public byte analogTriggerL;
            public byte analogTriggerR;
            public byte sequenceNum;
            public byte digitalKeys;
            public byte incrementalNumber;
            public byte gyroPitch;
            public byte gyroYaw;
            public byte gyroRoll;
            public byte accelX;
            public byte accelY;
            public byte accelZ;
            public byte motionTimeStamp;
            public byte motionTemperature;
            public byte touchData;
            public byte atStatus0;
            public byte atStatus1;
            public byte hostTimestamp;
            public byte atStatus2;
            public byte deviceTimestamp;
            public byte status0;
            public byte status1;
            public byte status2;
            public byte aesCmac;
            public byte crc32;
        };

        /// <summary>
        /// Input Reportオフセット(Bond).
        /// </summary>
        public enum InputReportOffsetBond
        {
            /// <summary>
            /// Fixed offsets that match the unshifted USB layout SetInputReportOffset produces. The
            /// exceptions are SEQ_TAG and CRC32, which hold the Bluetooth PPR positions it sets.
            /// </summary>
            REPORT_ID = 0,
            ANALOG_STICK_L_X = 1,
            ANALOG_STICK_L_Y = 2,
            ANALOG_STICK_R_X = 3,
            ANALOG_STICK_R_Y = 4,
            ANALOG_TRIGGER_L = 5,
            ANALOG_TRIGGER_R = 6,
            SEQUENCE_NUM = 7,
            DIGITAL_KEYS = 8,
            INCREMENTAL_NUM = 12,
            GYRO_PITCH = 16,
            GYRO_YAW = 18,
            GYRO_ROLL = 20,
            ACCEL_X = 22,
            ACCEL_Y = 24,
            ACCEL_Z = 26,
            MOTION_TIME_STAMP = 28,
            MOTION_TEMPERATURE = 32,
            TOUCH_DATA = 33,
            AT_STATUS_0 = 42,
            AT_STATUS_1 = 43,
            HOST_TIMESTAMP = 44,
            AT_STATUS_2 = 48,
            DEVICE_TIMESTAMP = 49,
            STATUS_0 = 53,
            STATUS_1 = 54,
            STATUS_2 = 55,
            AES_CMAC = 56,
            SEQ_TAG = 1,
            CRC32 = 74,
        };

        /// <summary>
        /// Vendor ID.
        /// </summary>
        public enum Vid
        {
            SONY = 0x054C,
        };

        /// <summary>
        /// Product ID.
        /// </summary>
        public enum Pid
        {
            /// <summary>
            /// ConnectedModelType and ConnectedDevice branch on these values. Any other product ID
            /// maps to UNKNOWN there.
            /// </summary>
            UNKNOWN = 0xFFFF,
            SPIDER_PBL = 0x0CE3,
            BOND_DFU = 0x0856,
            BOND_SBL = 0x0CE4,
            BOND_MAIN = 0x0CE6,
        };

        /// <summary>
        /// HW情報 世代.
        /// </summary>
        public enum HwInfoGeneration
        {
            /// <summary>
            /// Value of bits 8 to 15 of HwInfo. The numeric order differs from the declaration
            /// order: PPR_SPIDER is 2, between FIGHTER and FINAL_DESIGN.
            /// </summary>
            BOND_PROTO_5_0 = 0,
            BOND_FIGHTER = 1,
            BOND_FINAL_DESIGN = 3,
            BOND_B2 = 4,
            PPR_SPIDER = 2,
            UNKNOWN = -1,
        };

        /// <summary>
        /// HW情報 試作段階.
        /// </summary>
        public enum HwInfoTrial
        {
            /// <summary>
            /// Trial numbers restart in each generation, so one value stands for several members.
            /// For example, 1 is PROTO_5_1, EVT_1_0, SPIDER_EVA_1, F_EVT_1_0 and B2_EVT_1_0. A
            /// trial has meaning only together with Generation, which is why every switch on Trial
            /// here sits inside a switch on Generation.
            /// </summary>
            BOND_PROTO_5_0 = 0,
            BOND_PROTO_5_1 = 1,
            BOND_EVT_1_0 = 1,
            BOND_EVT_2_0 = 2,
            BOND_DVT_0_5 = 3,
            BOND_SPIDER_EVA_1 = 1,
            BOND_SPIDER_EVA_2 = 2,
            BOND_D_EVT_3_0 = 3,
            BOND_D_DVT_1_0 = 4,
            BOND_D_EVT_4_0 = 5,
            BOND_SPIDER_EVA_3 = 6,
            BOND_D_DVT_2_0_PRE = 7,
            BOND_D_DVT_2_0 = 8,
            BOND_D_DVT_2_5 = 9,
            BOND_F_EVT_1_0 = 1,
            BOND_F_EVT_2_0 = 2,
            BOND_F_EVT_3_0 = 3,
            BOND_F_DVT_1_0 = 4,
            BOND_F_DVT_1_1 = 5,
            BOND_F_DVT_1_2 = 6,
            BOND_F_DVT_2_0 = 7,
            BOND_F_DVT_2_1 = 8,
            BOND_F_DVT_2_2 = 9,
            /// <summary>
            /// Values jump from 9 to 0x10 here and in the B2 list, so trial values 0x0A to 0x0F
            /// have no member and end as an unknown model in ConnectedDevice.
            /// </summary>
            BOND_F_DVT_3_0 = 0x10,
            BOND_PVT_1_0 = 0x11,
            BOND_PVT_2_0 = 0x12,
            BOND_MP = 0x13,
            BOND_MP_VA2 = 0x14,
            BOND_MP_VA3 = 0x15,
            BOND_MP_VA4 = 0x16,
            BOND_B2_EVT_1_0 = 1,
            BOND_B2_EVT_2_0 = 2,
            BOND_B2_EVT_2_1 = 3,
            BOND_B2_EMS1_DVT1_0 = 4,
            BOND_B2_EMS2_DVT1_0 = 5,
            BOND_B2_EMS1_DVT2_0 = 6,
            BOND_B2_EMS2_DVT2_0 = 7,
            BOND_B2_EMS2_DVT1_5 = 8,
            BOND_B2_EMS1_PVT1_0 = 9,
            BOND_B2_EMS2_PVT1_0 = 0x10,
            BOND_B2_EMS1_PVT1_1 = 0x11,
            BOND_B2_EMS2_PVT1_1 = 0x12,
            BOND_B2_EMS1_MP = 0x13,
            BOND_B2_EMS2_MP = 0x14,
            UNKNOWN = -1,
        };

        /// <summary>
        /// HW情報 バリエーション.
        /// </summary>
        public enum HwInfoVariation
        {
            /// <summary>
            /// Value of bits 16 to 23 of HwInfo, read through the Variation property.
            /// </summary>
            PRODUCTION = 0,
            DEV_TOOL = 1,
            DISPLAY_MODE = 2,
            WIRELESS_EVALUATION = 3,
            INTERNAL_DEVELOP = 4,
            UNKNOWN = -1,
        };

        public enum HwVer
        {
            UNKNOWN = 0xFFFF,
        };

        public enum SwSeries
        {
            UNKNOWN = 0xFFFF,
        };

        public enum ImageState
        {
            PBL = 0,
            SBL = 1,
            MAIN0 = 2,
            MAIN1 = 3,
            LAST = 4,
        };

        /// <summary>
        /// Status values found at byte 2 of the GET_INDIVIDUAL_DATA_RESULT reply.
        /// GetIndividualDataVerifyStatus compares against 0x01 and 0xF0 as literals that match OK
        /// and VERIFY_RUNNING.
        /// </summary>
        public enum IndividualDataResult
        {
            OK = 0x01,
            VERIFY_NG = 0x80,
            VERIFY_RUNNING = 0xF0,
        };

        public enum FlashCmdStatus
        {
            NOERROR = 0x00,
            DOWNLOAD_IMAGE_ERROR = 0x01,
            FLASH_WRITE_ERROR = 0x02,
            FLASH_ERASE_ERROR = 0x03,
            COMMAND_BUSY = 0x10,
            OTHER_ERROR = 0xFF,
        };

        public enum GetIrCodesetResult
        {
            OK = 0x01,
            INVALID_DATA = 0x80,
            AES_CMAC_ERROR = 0x81,
            RUNNING = 0xF0,
        };

        public enum SetIrCodesetParam
        {
            START = 0x01,
            SET_DATA = 0x02,
            END = 0x03,
            ENABLE_IR_KEY = 0x04,
            DISABLE_IR_KEY = 0x05,
        };

        public enum SetAudioControlFunction
        {
            SELECT_OUTPUT_PATH = 0,
            SET_SPK_VOL = 1,
            SET_HP_VOL = 2,
            SET_MIC_VOL = 3,
            SET_ADC_LR_DIRECT_MODE = 4,
            SET_MIC_CALIBRATION_CMD = 5,
        };

        public enum SetMicCalibCmdParam
        {
            OFF = 0x00,
            STANDBY = 0x01,
            START_MIC_L = 0x02,
            START_MIC_R = 0x03,
            APPLY_COEF = 0x10,
            DISABLE_COEF = 0x11,
        };

        public enum UserUpdateCmd
        {
            START_UPDATE = 0,
            WRITE_UPDATE_IMAGE = 1,
            VERIFY_UPDATE_IMAGE = 2,
            FINALIZE_UPDATE = 3,
        };

        public enum StartUpdateCmdStatus
        {
            NOERROR = 0x00,
            ERASE_NOT_FINISHED = 0x04,
        };

        public enum WriteUpdateImageCmdStatus
        {
            NOERROR = 0x00,
            WRITE_NOT_FINISHED = 0x01,
        };

        public enum VerifyUpdateImageCmdStatus
        {
            NOERROR = 0x00,
            COMMAND_BUSY = 0x10,
        };

        public enum VerifyStatus
        {
            STATUS_OK = 0x01,
            STATUS_EXECUTING = 0x02,
            STATUS_NG = 0x80,
        };

        /// <summary>
        /// ERROR_MASK shares the value 0x80 with STATE_ERROR, so a bit test with ERROR_MASK is true
        /// for both STATE_ERROR and STATE_NG_PRM (0x81).
        /// </summary>
        public enum WriteStatus
        {
            STATUS_OK = 0x01,
            STATE_RUNNING = 0x02,
            STATE_RCV = 0x10,
            STATE_ERROR = 0x80,
            STATE_NG_PRM = 0x81,
            ERROR_MASK = 0x80,
        };

        public enum WaveOutCtrlParam
        {
            OFF = 0,
            ON = 1,
        };

        public enum WaveOutCtrlOutputParam
        {
            ZERO_DATA = 0,
            SINE_WAVE = 1,
        };

        public enum LedBrightness
        {
            LED_BRIGHTNESS = 0,
        };

        public enum LedBrightnessValue
        {
            HIGH = 0,
            MIDDLE = 1,
            LOW = 2,
        };

        public enum LightbarSetup
        {
            LIGHTBAR_SETUP = 0,
        };

        public enum LightbarSetupValue
        {
            NOTHING = 0,
            CONNECTED = 1,
            LIGHT_OUT = 2,
            SET_USB_CLIENT = 3,
        };

        /// <summary>
        /// ReportID.
        /// </summary>
        public enum ReportId : byte
        {
            /// <summary>
            /// 入力レポート
            /// </summary>
            INPUT_REPORT = 0x01,
            /// <summary>
            /// Bluetooth input and output share 0x11 in the older format and 49 in the PPR format.
            /// BtInputReportId chooses between them from IsBtPpr, and SendOutputReport does the
            /// same for output.
            /// </summary>
            INPUT_REPORT_BT = 0x11,
            INPUT_REPORT_BT_PPR = 49,

            /// <summary>
            /// 出力レポート
            /// </summary>
            OUTPUT_REPORT_ID     = 0x02,
            OUTPUT_REPORT_BT     = 0x11,
            OUTPUT_REPORT_BT_PPR = 49,

            /// <summary>
            /// BT通信フィーチャレポート
            /// </summary>
            SET_BT_CONTROL = 0x08,
            GET_BT_PAIRING = 0x09,
            SET_BT_PAIRING = 0x0A,

            /// <summary>
            /// ファーム情報取得フィーチャレポート
            /// </summary>
            GET_FIRM_INFO = 0x20,

            /// <summary>
            /// オーディオ制御フィーチャレポート
            /// </summary>
            SET_AUDIO_CONTROL = 0x21,

            GET_MANUFACTURING_INFO = 0x22,   ///< 製造情報読出しフィーチャレポート

            /// <summary>
            /// 工程試験用フィーチャレポート
            /// </summary>
            SET_TEST_COMMAND  = 0x80,
            /// <summary>
            /// Polled by every GetTestResult overload. In the reply, byte 1 echoes the test device,
            /// byte 2 the action, byte 3 carries the status, and data starts at byte 4.
            /// </summary>
            GET_TEST_RESULT   = 0x81,

            /// <summary>
            /// センサー校正用フィーチャレポート
            /// </summary>
            SET_CALIBRATION_COMMAND = 0x82,  ///< センサー校正値設定フィーチャレポート
            GET_CALIBRATION_DATA    = 0x83,  ///< センサー校正値取得フィーチャレポート

            /// <summary>
            /// 個別データ制御
            /// </summary>
            SET_INDIVIDUAL_DATA        = 0x84,  ///< 個別データ設定
            GET_INDIVIDUAL_DATA_RESULT = 0x85,  ///< 個別データ設定結果確認

            /// <summary>
            /// フラッシュ書換用フィーチャレポート
            /// </summary>
            SET_DFU_ENABLE  = 0xA0,
            GET_SYSTEM_PROFILE  = 0xE0,///< システムプロファイル取得フィーチャレポート
            FLASH_CMD       = 0xF0,
            GET_FLASH_CMD_STATUS = 0xF1,
            USER_UPDATE_CMD = 0xF4,
            USER_GET_UPDATE_STATUS = 0xF5,

            /// <summary>
            /// OTA IR Code Set transfer用フィーチャレポート
            /// </summary>
            SET_IR_CODE_SET    = 0x70,  ///< IR Code set設定フィーチャレポート
            GET_IR_CODE_SET_RESULT = 0x71,  ///< IR Code set設定結果確認

        };

        /// <summary>
        /// Reportフィーチャレポート.
        /// </summary>
        public enum ReportIdPs4 : byte
        {
            /// <summary>
            /// ファーム情報取得フィーチャレポート
            /// </summary>
            GET_FIRM_INFO = 0xA3,

            /// <summary>
            /// 工程試験用フィーチャレポート
            /// </summary>
            SET_TEST_COMMAND = 0xD0,

            /// <summary>
            /// フラッシュ書換用フィーチャレポート
            /// </summary>
            SET_DFU_ENABLE = 0xA2,
            FLASH_CMD = 0xF0,
        };

        /// <summary>
        /// 工程試験ID.
        /// </summary>
        public enum TestDeviceId
        {
            /// <summary>
            /// Sent as byte 1 of every test command. The checking GetTestResult overload matches it
            /// against byte 1 of the result.
            /// </summary>
            SYSTEM           = 0x01,  ///< システム系
            POWER            = 0x02,  ///< 電源系
            MOEMORY          = 0x03,  ///< 記憶系
            ANALOG_DATA      = 0x04,  ///< アナログ系
            TOUCH            = 0x05,  ///< タッチパッド系
            AUDIO            = 0x06,  ///< オーディオ系
            ADAPTIVE_TRIGGER = 0x07,  ///< アダプティブトリガー系
            BULLET           = 0x08,  ///< バレット系
            BLUETOOTH        = 0x09,  ///< Bluetooth系
            MOTION           = 0x0A,  ///< モーションセンサー系
            TRIGGER          = 0x0B,  ///< アナログトリガー系
            STICK            = 0x0C,  ///< アナログスティック系
            LED              = 0x0D,  ///< LED系
            BT_PATCH         = 0x0E,  ///< BTパッチ系
            DSP_FW           = 0x0F,  ///< DSPファームウェア系
            SPIDER_DSP_FW    = 0x10,  ///< SpiderDSPファームウェア系
            FINGER           = 0x11,  ///< FINGER系
            POSITION_TRACKING = 0x13,  ///< PositionTracking系
            BUILTIN_MIC_CALIB_DATA = 0x14,  ///< Built-in Mic calib data系
        };

        /// <summary>
        /// 工程試験アクションID
        /// </summary>
        public enum TestActionId
        {
            // システム系
            RESET                     = 0x01,
            /// <summary>
            /// Action numbers restart for each TestDeviceId group, so one value means different
            /// things per device; 0x01 is RESET, SLEEP, NVS_LOCK and others. Only the pair of
            /// device and action bytes identifies a command.
            /// </summary>
            WRITE_PCBAID              = 0x03,
            READ_PCBAID               = 0x04,
            WRITE_HWVERSION           = 0x05,
            READ_HWVERSION            = 0x06,
            WRITE_FACTORY_DATA        = 0x07,
            READ_FACTORY_DATA         = 0x08,
            GET_MCU_UNIQUE_ID         = 0x09,
            READ_PANIC_LOG            = 0x0A,
            CLEAR_PANIC_LOG           = 0x0B,
            WRITE_HW_INFO_WITH_DEVICE_INFO = 0x0F,
            WRITE_PCBAID_FULL              = 0x10,
            READ_PCBAID_FULL               = 0x11,
            READ_SERIAL_NUMBER        = 0x13,
            READ_ASSEMBLE_PARTS_INFO  = 0x15,
            READ_BATTERY_BARCODE      = 0x18,
            READ_VCM_LEFT_BARCODE     = 0x1A,
            READ_VCM_RIGHT_BARCODE    = 0x1C,

            // 電源系
            SLEEP                    = 0x01,
            CHG_FORCE_ENABLE         = 0x02,
            CHG_FORCE_DISABLE        = 0x03,
            CHG_ENABLE_SET           = 0x04,
            CHG_ENABLE_CLR           = 0x05,
            BATTERY_VOLTAGE          = 0x06,
            GET_FORCE_ENABLE         = 0x07,
            GET_CHG_ENABLE           = 0x08,

            // 記録系
            NVS_LOCK                 = 0x01,
            NVS_UNLOCK               = 0x02,
            NVS_GET_STATUS           = 0x03,

            // アナログ系
            ANALOG_TRIGGER = 0x01,
            ANALOG_STICK   = 0x02,
            BATTERY        = 0x03,

            // タッチパッド系(Solomon)
            SOLOMON_SELF_TEST = 0x01,
            SOLOMON_UID       = 0x02,
            SOLOMON_DIAG      = 0x03,
            SOLOMON_VERSION   = 0x04,

            // タッチパッド系(Cypress)
            CYPRESS_VERSION             = 0x21,
            CYPRESS_UNIQUE_ID           = 0x22,
            CYPRESS_CALIBRATION         = 0x23,
            CYPRESS_SIGNAL_STEP_1       = 0x24,
            CYPRESS_SIGNAL_STEP_2       = 0x25,
            CYPRESS_SELF_TEST           = 0x26,
            CYPRESS_DEVICE_SELECT       = 0x27,

            // オーディオ系
            WAVEOUT_CTRL                = 0x02,
            READ_CODEC_FW_INFO          = 0x03,
            SET_PATH_SELECTOR           = 0x04,
            CTRL_SPK_COMP               = 0x05,
            SET_NOISE_CANCELLER_TYPE    = 0x06,
            SET_MIC_GAIN                = 0x07,
            SET_SPK_FIXED_GAIN_CMD      = 0x08,
            WRITE_SPK_FIXED_GAIN_CMD    = 0x09,
            READ_SPK_FIXED_GAIN         = 0x0A,
            TRY_MIC_CALIB_GAIN_CMD      = 0x0B,
            CTRL_CODEC_REG_WRITE        = 0x80,
            CTRL_CODEC_REG_READ         = 0x81,
            SET_PARAM_ENABLE_LR         = 0x12,
            SET_MODE_PARAM_LR_FOR_MANU  = 0x13,
            SET_MODE_PARAM_LR           = 0x14,
            GET_CALIB_DATA_LR           = 0x15,
            GET_VALUES                  = 0x16,

            // アダプティブトリガー系
            WRITE_CALIB_DATA      = 0x21,
            READ_CALIB_DATA       = 0x22,
            ERASE_CALIB_DATA      = 0x23,
            WRITE_TRACABILITY_INFO= 0x24,
            READ_TRACABILITY_INFO = 0x25,
            ERASE_TRACABILITY_INFO= 0x26,
            WRITE_CALIB_DATA_DEV      = 0x31,
            READ_CALIB_DATA_DEV       = 0x32,
            ERASE_CALIB_DATA_DEV      = 0x33,
            WRITE_TRACABILITY_INFO_DEV= 0x34,
            READ_TRACABILITY_INFO_DEV = 0x35,
            ERASE_TRACABILITY_INFO_DEV= 0x36,
            WRITE_CALIBRATION_COEFFICIENT = 0x40,
            READ_CALIBRATION_COEFFICIENT  = 0x41,
            SET_VALID_CALIBRATION_METHOD  = 0x42,
            GET_VALID_CALIBRATION_METHOD  = 0x43,

            // バレット系
            SET_BULLET_TYPE = 0x03,
            GET_BULLET_TYPE = 0x04,

            // Bluetooth系
            WRITE_BDADR    = 0x01,
            READ_BDADR     = 0x02,
            SET_VCOM       = 0x03,
            SET_BT_ENABLE  = 0x05,
            GET_BT_ENABLE  = 0x06,
            SET_DUT_MODE   = 0x07,
            READ_EFUSE     = 0x08,
            WRITE_EFUSE    = 0x09,
            GET_XTAL_TXPOWER = 0x0A,
            WRITE_XTAL_OFFSET = 0x0B,
            WRITE_XTAL_TXPOWER = 0x0C,
            READ_PATCH_INFO  = 0x0D,
            GET_RAW_RSSI     = 0x0E,
            AGING_STATE      = 0x0F,
            AGING_INIT       = 0x10,

            // モーションセンサー系
            WRITE_RAW_CALIBRATION_DATA = 0x01,
            READ_RAW_CALIBRATION_DATA  = 0x02,
            ERASE_CALIBRATION_DATA     = 0x03,
            CHIP_READ                  = 0x05,

            // ファームウェアデータ転送系
            WRITE_INIT             = 0x01,
            DATA_SEND              = 0x02,
            DATA_START_VERIFY      = 0x03,
            DATA_FINALIZE          = 0x05,
            DATA_GET_VERIFY_STATUS = 0x07,
            DATA_SEND_ALL          = 0x12,
            SPIDER_DSP_FW_DATA_VERISION = 0x04,

            // FINGER
            GET_INFO       = 0x01,
            SET_SENS_STATUS = 0x02,
            GET_SENS_STATUS = 0x03,
            SET_FILTER_LENGTH = 0x04,
            GET_FILTER_LENGTH = 0x05,
            SET_ONOFF_HYSTERESIS = 0x06,
            GET_ONOFF_HYSTERESIS = 0x07,
            SET_CAP_SENS_OFFSET_CORRECT = 0x08,
            CLEAR_CAP_SENS_OFFSET_CORRECT = 0x09,
            SAVE_CONFIG = 0x0A,
            ERASE_CONFIG = 0x0B,
            SET_COMP_STATUS = 0x0C,
            GET_COMP_STATUS = 0x0D,
            EXEC_FORCE_COMP = 0x0E,
            SET_AUTO_CALIB_STATUS = 0x0F,
            GET_AUTO_CALIB_STATUS = 0x10,
            TEST_ACTION_BOOTLOADER_ENTER = 0x70,
            TEST_ACTION_BOOTLOADER_LEAVE = 0x71,
            TEST_ACTION_BOOTLOADER_FORMAT = 0x72,
            TEST_ACTION_BOOTLOADER_WRITE = 0x73,
            TEST_ACTION_BOOTLOADER_FLUSH = 0x74,
            GET_CALIB_DATA = 0x80,
            GET_SENS_DATA = 0x81,
            WRITE_CIRQUE_REG = 0xA2,
            READ_CIRQUE_REG = 0xA3,
            SET_CIRQUE_GAIN = 0xA4,
            GET_CIRQUE_GAIN = 0xA5,
            SET_CIRQUE_OFFSET = 0xA6,
            GET_CIRQUE_OFFSET = 0xA7,
            SET_OLYMPUS_0p1_CONFIG = 0xA8,
            GET_OLYMPUS_0p1_CONFIG = 0xA9,
            SET_OLYMPUS_CONFIG = 0xAA,
            GET_OLYMPUS_CONFIG = 0xAB,

            // LED系
            SET_LED_BRIGHTNESS     = 0x0B,
            SET_LED_BRIGHTNESS_ALL = 0x0C,
            GET_LED_BRIGHTNESS_ALL = 0x0F,
            SET_POSITION_TRACKING_ENABLE = 0x12,
            SET_POSITION_TRACKING_DISABLE = 0x13,
            SET_ALWAYS_ON_STARTUP_ENABLE = 0x14,
            SET_ALWAYS_ON_STARTUP_DISABLE = 0x15,
            GET_POSITION_TRACKING_STATE = 0x16,
            GET_ALWAYS_ON_STARTUP_STATE = 0x17,
            SET_AUTO_SWITCHOFF_ENABLE = 0x1E,
            SET_AUTO_SWITCHOFF_DISABLE = 0x1F,
            GET_AUTO_SWITCHOFF_FLG = 0x20,

            // Built-in Mic calib data系
            BUILTIN_MIC_CALIB_DATA_INIT = 0x01,
            BUILTIN_MIC_CALIB_DATA_SEND = 0x02,
            BUILTIN_MIC_CALIB_DATA_STORE = 0x03,
            BUILTIN_MIC_CALIB_DATA_VERIFY = 0x04,
            BUILTIN_MIC_CALIB_DATA_GET = 0x05,
        };

        /// <summary>
        /// センサー校正対象
        /// </summary>
        public enum CalibDeviceId  // 0x01~
        {
            ANALOG_STICK       = 0x01,
            MOTION_SENSOR      = 0x02,
            ANALOG_TRIGGER     = 0x03,
            CAP_SENS           = 0x05,
            ANALOG_GRIP        = 0x06,
        };

        /// <summary>
        /// センサー校正ターゲット
        /// </summary>
        public enum CalibTargetId
        {
            // ANALOG_STICKで使用するID
            CENTER             = 0x01,
            /// <summary>
            /// Target IDs are reused across calibration devices. For example, 0x01 is CENTER,
            /// ACCEL_REF_P_X and RELEASE_POINT, so a target only makes sense next to its
            /// CalibDeviceId.
            /// </summary>
            MIN_MAX            = 0x02,
            // MOTION_SENSORで使用するID
            ACCEL_REF_P_X      = 0x01,
            ACCEL_REF_M_X      = 0x02,
            ACCEL_REF_P_Y      = 0x03,
            ACCEL_REF_M_Y      = 0x04,
            ACCEL_REF_P_Z      = 0x05,
            ACCEL_REF_M_Z      = 0x06,
            GYRO_OFFSET        = 0x07,
            GYRO_REF_P_X       = 0x08,
            GYRO_REF_M_X       = 0x09,
            GYRO_REF_P_Y       = 0x0A,
            GYRO_REF_M_Y       = 0x0B,
            GYRO_REF_P_Z       = 0x0C,
            GYRO_REF_M_Z       = 0x0D,
            ACCEL_REF_P_X_P_Z = 0x11, ///<3-Point用
            ACCEL_REF_M_X_M_Z = 0x12,  ///<3-Point用
            GYRO_REF_P_X_P_Z  = 0x21, ///<3-Point用
            GYRO_REF_M_X_M_Z  = 0x22,  ///<3-Point用
            ACCEL_REF_X_Z     = 0x13,
            GYRO_REF_X_Z      = 0x23,
            ALL_DATA       = 0xF0,
            // ANALOG_TRIGGERで使用するID
            NONE               = 0x00,
            RELEASE_POINT      = 0x01,
            MIDDLE_POINT       = 0x02,
            FULL_STROKE_POINT  = 0x03,
            // CAP_SENSで使用するID
            CAP_SENS_OPEN      = 0x00,
            CAP_SENS_GRIP      = 0x10,
            CAP_TARGET_WIRED      = 0x0D,
            CAP_TARGET_WIRELESS   = 0x0E,
            CAP_TARGET_AUTO      = 0x0F,
        };

        /// <summary>
        /// センサー校正-PARAM0
        /// </summary>
        public enum CalibParam0
        {
            L    = 0x01,
            R    = 0x02,
            BOTH = 0x03,
            GRIP = 0x10,
        };

        /// <summary>
        /// センサー校正-State
        /// </summary>
        public enum CalibState
        {
            NONE      = 0xFF,
            MEASURING = 0x01,
            COMPLETED = 0x02,
            FAILED    = 0x03,
            UNKNOWN   = 0xFE,
        };

        /// <summary>
        /// センサー校正-Result
        /// </summary>
        public enum CalibResult
        {
            NONE           = 0xFF,
            OK             = 0x01,
            INVALID_PARAM  = 0x02,
            FINGER_INVALID_OPERATION   = 0x0D,
            FINGER_RANGE_NG            = 0x0E,
            FINGER_ERROR               = 0x0F,
        };

        public enum FingerCalibDataSel
        {
            CAP_SENS_OPEN = 0x02,
            CAP_SENS_GRIP = 0x03,
            CAP_SENS_DRIFT_CORRECTION = 0x04,
            CAP_SENS_ALL = 0x05,
            ADKEY = 0x20,
        };

        public enum FingerErrorCode
        {
            OK               = 0x00,
            NG               = 0xA0,
            INVALID_PARAM    = 0xA1,
            INVALID_OPERATION = 0xA2,
            NOT_READY        = 0xA3,
            DISABLED_SENSOR  = 0xA4,
            TIMEOUT = 0xA5,
        };

        public enum FingerCapSensNumber
        {
            STICK_TOP = 0,
            BUTTON_IN = 1,
            BUTTON_OUT = 2,
            TRIGGER = 3,
            GRIP = 4,
            REFERENCE_MAIN = 5,
            REFERENCE_FACE = 6,
        };

        public enum FingerParam
        {
            ALL = 0,
            MEASURE_COUNT = 1,
            GAIN = 2,
            OFFSET = 3,
            SCALE = 4,
            CH_OFFSET = 5,
            SENSING_SIGNAL_FREQ = 6,
            ES_MODE = 7,
            TIME_BETWEEN_COMPS = 9,
            COMP_NEGATIVITY_THRESHOLD = 10,
            COMP_SPEED_THRESHOLD = 11,
            ACTIVITY_THRESHOLD = 12,
            ACTIVITY_TIME = 13,
        }

        /// <summary>
        /// テスト結果
        /// </summary>
        public enum TestResult
        {
            /// <summary>
            /// COMPLETE and COMPLETE_2 come from status values 2 and 3 in byte 3 of the
            /// GET_TEST_RESULT reply. COMPLETE_2 marks a non-final 56-byte data chunk, which the
            /// SetGetTestCommand loops copy before polling again.
            /// </summary>
            TEST_RESULT_COMPLETE    =  0, // 最終結果でTEST_RESULT_COMPLETEが帰ってきた
            TEST_RESULT_COMPLETE_2  =  1, // 最終結果以外でTEST_RESULT_COMPLETEが帰ってきた
            TEST_RESULT_FAIL        =  2, // Get_Feature_Report()が失敗
            TEST_RESULT_SET_FAIL    =  3, // Set_Feature_Report()が失敗
            TEST_RESULT_TIMEOUT     =  4, // 自分でTimeOutさせてます
            TEST_RESULT_UNKNOWN     =  5, // その他
        };

        /// <summary>
        /// テスト状態
        /// </summary>
        public enum TestStatus
        {
            /// <summary>
            /// Only COMPLETE and COMPLETE_2 end a GetTestResult poll. IDLE, RUNNING and any other
            /// value keep it polling until its timeout.
            /// </summary>
            TEST_STATUS_IDLE        = 0,
            TEST_STATUS_RUNNING     = 1,
            TEST_STATUS_COMPLETE    = 2,
            TEST_STATUS_COMPLETE_2  = 3,
            TEST_STATUS_TIMEOUT     = 255,
        }

        public enum MuteLedControl
        {
            LED_OFF = 0x00,
            LED_ON = 0x01,
            SLOW_BLINKING = 0x02,
            FAST_BLINKING = 0x03,
        };

        public enum UserAssignLedControl
        {
            USER_1_LED = 0x00,
            USER_2_LED = 0x01,
            USER_3_LED = 0x02,
            USER_4_LED = 0x03,
            USER_5_LED = 0x04,
            PLAYER_INDICATOR_ON_MODE = 0x05,
        };

        public enum PowerSaveMuteControl
        {
            TOUCH_POWER_SAVE = 0x00,
            MOTION_POWER_SAVE = 0x01,
            BULLET_POWER_SAVE = 0x02,
            AUDIO_POWER_SAVE = 0x03,
            MIC_MUTE = 0x04,
            SPEAKER_MUTE = 0x05,
            HEADPHONE_MUTE = 0x06,
            BULLET_MUTE = 0x07,
        };

        public enum MuteButtonLedControl
        {
            MIC_THRU = 0x00,
            MIC_MUTED = 0x01,
            ALL_MUTED = 0x02,
        };

        public enum StatusLedControl
        {
            LED_OFF = 0x00,
            LED_ON = 0x01,
        };

        public enum AudioOutputPathSelect
        {
            L_R_X = 0x00,
            L_L_X = 0x01,
            L_L_R = 0x02,
            X_X_R = 0x03,
        };

        public enum AudioInputPathSelect
        {
            CHAT_ASR = 0x00,
            CHAT_CHAT = 0x01,
            ASR_ASR = 0x02,
        };

        public enum AudioControl
        {
            MIC_SELECT = 0,
            ECHO_CANCEL_ENABLE = 2,
            NOISE_CANCEL_ENABLE = 3,
            OUTPUT_PATH_SELECT = 4,
            INPUT_PATH_SELECT = 6,
        };

        public enum AudioControl2
        {
            SPEAKER_COMP_PRE_GAIN = 0,
            BEAMFORMING_ENABLE = 3,
        };

        public enum BatteryLevel
        {
            PERCENT_0_9,
            PERCENT_10_19,
            PERCENT_20_29,
            PERCENT_30_39,
            PERCENT_40_49,
            PERCENT_50_59,
            PERCENT_60_69,
            PERCENT_70_79,
            PERCENT_80_89,
            PERCENT_90_99,
            PERCENT_100,
        };

        public enum ChargeStatus
        {
            DISCHARGING = 0x00,
            CHARGING = 0x01,
            COMPLETE = 0x02,
            ABNORMAL_VOLTAGE = 0x0A,
            ABNORMAL_TEMPERATURE = 0x0B,
            CHARGING_ERROR = 0x0F,
        };

        /// <summary>
        /// タッチパッド設定-選択モード
        /// </summary>
        public enum TouchPadSelectResult
        {
            UNDETERMINED = 0,
            SOLOMON      = 1,
            CYPRESS      = 2,
        };

        public enum FingerOlympusBank
        {
            WIRED    = 0x00,
            WIRELESS = 0x01,
            AUTO     = 0xFF,
        };

        public enum FingerOlympusSensing
        {
            STOP     = 0x00,
            START    = 0x01,
        };

        public enum FingerOlympusCmd
        {
            ALL                       = 0x00,
            MEASUREMENT_NUM           = 0x01,
            ENABLE                    = 0x02,
            GROUP                     = 0x03,
            GAIN                      = 0x04,
            OFFSET                    = 0x05,
            TOGGLE_FREQUENCY          = 0x06,
            APERTURE_LENGTH           = 0x07,
            ES_MODE                   = 0x08,
            CHANNEL_ENABLE            = 0x09,
            CHANNEL_OFFSET            = 0x0A,
            COMP_ENABLE               = 0x10,
            COMP_MODE                 = 0x11,
            COMP_TIME                 = 0x12,
            COMP_NEGATIVITY_THRESHOLD = 0x13,
            COMP_SPEED_THRESHOLD      = 0x14,
            COMP_ACTIVITY_THRESHOLD   = 0x15,
            COMP_ACTIVITY_TIME        = 0x16,
            BANK                      = 0xF0,

        };

        public enum FingerSensingStatus
        {
            INIT                    = 0x00,
            SETUP                   = 0x01,
            STANDBY                 = 0x02,
            RUN                     = 0x03,
        }

        public enum FingerOlympusEsMode
        {
            Gnd                     = 0x00,
            HiZ                     = 0x01,
            DS                      = 0x04,
            DS_P                    = 0x06,
            RX                      = 0x07,
            RX_P                    = 0x09,
        }

        public enum FingerErrCode
        {
            /// <summary>
            /// Bootloader and configuration codes both use 0 for success and are told apart by
            /// range, 0xD0 values against 0xE0 values.
            /// </summary>
            OLYMPUS_BL_OK               = 0x00,
            OLYMPUS_BL_NG               = 0xD0,
            OLYMPUS_BL_INVALID_PARAM    = 0xD1,
            OLYMPUS_BL_INVALID_OPERATION = 0xD2,
            OLYMPUS_BL_TOO_LARGE_DATA   = 0xD3,
            OLYMPUS_BL_DATA_SIZE_ERROR  = 0xD4,
            OLYMPUS_BL_VALIDATION_ERROR = 0xD5,
            OLYMPUS_BL_UNKNOWN_RESPONSE = 0xD6,

            OLYMPUS_CONFIG_OK                    = 0x00,
            OLYMPUS_CONFIG_NG                    = 0xE0,
            OLYMPUS_CONFIG_INVALID_PARAM         = 0xE1,
            OLYMPUS_CONFIG_INVALID_MEAS_NUM      = 0xE2,
            OLYMPUS_CONFIG_NO_DATA               = 0xE3,
        }

        #endregion

        #region Property

        public int CrcErrorCount
        {
            get { return m_CrcErrorCount; }
        }

        /// <summary>
        /// Consumers read forwarded batches here. ShowInputReportThread appends under a lock on
        /// this list object, so code that clears or enumerates it should take the same lock.
        /// Setting a new list also changes the lock object from then on.
        /// </summary>
        public List<byte[]> InputReportList2
        {
            get { return m_InputReportList2; }
            set { m_InputReportList2 = value; }
        }

        /// <summary>
        /// BT通信がPPRフォーマットかどうか
        /// </summary>
        public bool IsBtPpr
        {
            // Decides from HwInfo and MainFwVersion whether Bluetooth reports use the PPR framing.
            // Proto and fighter generations never do. PPR_SPIDER trials 1 to 4 need main firmware
            // 0x00010025 or later, and trials 5 and 6 need 0x00010026. Every other trial and
            // generation, unknown ones included, counts as PPR. Trial 3 with firmware 0x00010024
            // gives false.
            get
            {
                switch (Generation)
                {
                    case HwInfoGeneration.BOND_PROTO_5_0:
                    case HwInfoGeneration.BOND_FIGHTER:
                        return false;

                    case HwInfoGeneration.PPR_SPIDER:
                        switch (Trial)
                        {
                            case HwInfoTrial.BOND_SPIDER_EVA_1:
                            case HwInfoTrial.BOND_SPIDER_EVA_2:
                            case HwInfoTrial.BOND_D_EVT_3_0:
                            case HwInfoTrial.BOND_D_DVT_1_0:
                                return m_FwInfo.MainFwVersion >= 0x00010025;

                            case HwInfoTrial.BOND_D_EVT_4_0:
                            case HwInfoTrial.BOND_SPIDER_EVA_3:
                                return m_FwInfo.MainFwVersion >= 0x00010026;

                            default:
                                return true;
                        }

                    case HwInfoGeneration.BOND_FINAL_DESIGN:
                    case HwInfoGeneration.BOND_B2:
                        return true;

                    default:
                        return true;
                }
            }
        }

        public byte BtInputReportId
        {
            get
            {
                // Report ID 49 under PPR and 0x11 otherwise. ReadThread and ShowInputReportThread
                // accept it alongside the USB ID 0x01. Because it reads HwInfo on every call, it
                // only matches the device once GetFirmInfo has run.
                return IsBtPpr ? (byte)ReportId.INPUT_REPORT_BT_PPR : (byte)ReportId.INPUT_REPORT_BT;
            }
        }

        public ModelType ConnectedModelType
        {
            get
            {
                // Only the SBL and main product IDs count as BOND. PBL and DFU IDs give UNKNOWN
                // here, even though ConnectedDevice names them.
                Pid pid = (Pid)m_DeviceInfo.ProductID;
                if (pid == Pid.BOND_SBL || pid == Pid.BOND_MAIN)
                {
                    return ModelType.BOND;
                }
                return ModelType.UNKNOWN;
            }
        }

        public bool IsBond
        {
            // Fixed at true, so the IsBond tests in the other properties and in SetDeviceInfo
            // never exclude a device.
            get { return true; }
        }

        public bool IsBondB1
        {
            get
            {
                if (!IsBond)
                {
                    return false;
                }
                // Every listed generation except B2 counts as B1. A generation byte outside the
                // enum makes both IsBondB1 and IsBondB2 false.
                return Generation == HwInfoGeneration.BOND_FINAL_DESIGN || Generation == HwInfoGeneration.PPR_SPIDER
                    || Generation == HwInfoGeneration.BOND_FIGHTER || Generation == HwInfoGeneration.BOND_PROTO_5_0;
            }
        }

        public bool IsBondB2
        {
            get
            {
                if (!IsBond)
                {
                    return false;
                }
                return Generation == HwInfoGeneration.BOND_B2;
            }
        }

        public bool DoesEnableNewTracabilityInfo
        {
            get
            {
                // The model number compares generation and trial together: 0x0309 is generation 3
                // trial 9, and any B2 model such as 0x0401 is larger. Both that and main firmware
                // 0x00010077 or later are needed. Then SetDeviceInfo reads the 24-byte PCBA-ID and
                // the serial, parts and barcode fields instead of the 6-byte PCBA-ID.
                return IsBond && (FwInfo.HwInfo & HW_INFO_MODEL_MASK) >= 0x0309 && FwInfo.MainFwVersion >= 0x00010077;
            }
        }

        public bool IsAsciiPcbaId
        {
            get
            {
                // From model 0x0311 on, the full PCBA-ID bytes are decoded as text. At 0x0310 and
                // below they are formatted as three binary words in hex.
                return IsBond && (FwInfo.HwInfo & HW_INFO_MODEL_MASK) >= 0x0311;
            }
        }

        /// <summary>
        /// PCBA-ID文字列取得
        /// </summary>
        public string GetPcbaIdString()
        {
            // Uses the full form only when DoesEnableNewTracabilityInfo holds, and strips any
            // remaining NUL characters from it. Otherwise it prints the 48-bit PcbaId as 12
            // uppercase hex digits, so 0x1234 becomes 000000001234. LogStart puts the result into
            // the log file name.
            if (DoesEnableNewTracabilityInfo)
            {
                return GetPcbaIdFullString(FwInfo.PcbaIdFull, IsAsciiPcbaId, 14).Replace("\0", "");
            }
            return string.Format("{0:X12}", FwInfo.PcbaId);
        }

        public bool HasAdditionalAtTracabilityInfo
        {
            get
            {
                // Same model threshold as DoesEnableNewTracabilityInfo but without the firmware
                // check. A 0x0309 controller on older firmware therefore still gets the
                // adaptive-trigger tracability reads while keeping the 6-byte PCBA-ID.
                return IsBond && (FwInfo.HwInfo & HW_INFO_MODEL_MASK) >= 0x0309;
            }
        }

        public CalibParam0 CalibParam0LR
        {
            // Returns BOTH whatever device is connected.
            get { return CalibParam0.BOTH; }
        }

        public bool ValidUpdateVersion
        {
            get
            {
                // Since IsBond is fixed true, this reduces to MainFwVersion being at least
                // BOND_VERSION_NEW_UPDATER.
                return IsBond && FwInfo.MainFwVersion >= BOND_VERSION_NEW_UPDATER;
            }
        }

        public int SelectTabIndex
        {
            get { return m_SelectTabIndex; }
            set { m_SelectTabIndex = value; }
        }

        /// <summary>
        /// Returns a copy of the struct, so changes made to the returned value do not reach this
        /// instance.
        /// </summary>
        public DeviceInfo DevInfo
        {
            get { return m_DeviceInfo; }
        }

        /// <summary>
        /// The getter returns a struct copy whose arrays are still shared with this instance. The
        /// setter replaces the whole struct, arrays included, so arrays of other lengths change
        /// what later Array.Copy calls write into.
        /// </summary>
        public FirmwareInfo FwInfo
        {
            get { return m_FwInfo; }
            set { m_FwInfo = value; }
        }

        public bool ConnectingFlag
        {
            // Looks only at the feature handle. It is false after HidDeviceClose sets the handle
            // to null, and also when CreateFile failed and left an invalid handle stored.
            get { return m_hHidDeviceObject != null && !m_hHidDeviceObject.IsInvalid; }
        }

        public bool IsFighter
        {
            get
            {
                // True only for the main product ID with the proto or fighter generations. SBL,
                // PBL and DFU connections of those boards give false.
                switch (ConnectedDevice)
                {
                    case Model.BOND_PROTO_5_0:
                    case Model.BOND_PROTO_5_1:
                    case Model.BOND_EVT_1_0:
                    case Model.BOND_EVT_2_0:
                    case Model.BOND_DVT_0_5:
                        return true;
                    default:
                        return false;
                }
            }
        }

        public bool ResetFlag
        {
            get { return m_ResetFlag; }
            set { m_ResetFlag = value; }
        }

        public InputReportOffsetVal InputReportOffset
        {
            get { return m_inputReportOffset; }
        }

        public HwInfoVariation Variation
        {
            // Bits 16 to 23 of HwInfo; 0x00040311 gives 4, INTERNAL_DEVELOP. A value without a
            // member is still returned as the cast number.
            get { return (HwInfoVariation)((m_FwInfo.HwInfo & HW_INFO_VARIATION_MASK) >> 16); }
        }

        public HwInfoGeneration Generation
        {
            // Bits 8 to 15 of HwInfo; 0x00040311 gives 3, BOND_FINAL_DESIGN.
            get { return (HwInfoGeneration)((m_FwInfo.HwInfo & HW_INFO_GENERATION_MASK) >> 8); }
        }

        public HwInfoTrial Trial
        {
            // Only bits 0 to 5, so bits 6 and 7 of the low byte are ignored. 0x00040311 gives
            // 0x11, which reads as BOND_PVT_1_0 together with generation 3.
            get { return (HwInfoTrial)(m_FwInfo.HwInfo & HW_INFO_TRIAL_MASK); }
        }

        /// <summary>
        /// Low 16 bits, generation and trial together; 0x00040311 gives 0x0311.
        /// </summary>
        public uint HwInfoModel
        {
            get { return m_FwInfo.HwInfo & HW_INFO_MODEL_MASK; }
        }

        public HwVer HwVersion
        {
            get { return (HwVer)(m_FwInfo.HwVersion & HW_VER_MASK); }
        }

        public SwSeries SwSeriesInfo
        {
            get { return (SwSeries)(m_FwInfo.SwSeries & SW_SERIES_MASK); }
        }

        /// <summary>
        /// 接続中コントローラ判定
        /// </summary>
        public Model ConnectedDevice
        {
            get
            {
                // Picks the model from the product ID first, then the generation, then the trial.
                // The DFU ID needs no firmware data, and the PBL ID branches on generation only.
                // SBL and main IDs need both; an unmatched generation or trial falls out of the
                // inner switches to BOND_UNKNOWN_SBL or BOND_UNKNOWN_MAIN. HwInfo 0x0311 with
                // product ID 0x0CE6 gives BOND_PVT_1_0_MAIN.
                switch ((Pid)m_DeviceInfo.ProductID)
                {
                    case Pid.BOND_DFU:
                        return Model.BOND_DFU;

                    case Pid.SPIDER_PBL:
                        switch (Generation)
                        {
                            case HwInfoGeneration.PPR_SPIDER:
                                return Model.SPIDER_PBL;
                            case HwInfoGeneration.BOND_FINAL_DESIGN:
                                return Model.BOND_FINAL_DESIGN_PBL;
                            case HwInfoGeneration.BOND_B2:
                                return Model.BOND_B2_PBL;
                            default:
                                return Model.SPIDER_UNKNOWN_PBL;
                        }

                    case Pid.BOND_SBL:
                        switch (Generation)
                        {
                            case HwInfoGeneration.PPR_SPIDER:
                                switch (Trial)
                                {
                                    case HwInfoTrial.BOND_SPIDER_EVA_1:  return Model.BOND_SPIDER_EVA_1_SBL;
                                    case HwInfoTrial.BOND_SPIDER_EVA_2:  return Model.BOND_SPIDER_EVA_2_SBL;
                                    case HwInfoTrial.BOND_D_EVT_3_0:     return Model.BOND_D_EVT_3_0_SBL;
                                    case HwInfoTrial.BOND_D_DVT_1_0:     return Model.BOND_D_DVT_1_0_SBL;
                                    case HwInfoTrial.BOND_D_EVT_4_0:     return Model.BOND_D_EVT_4_0_SBL;
                                    case HwInfoTrial.BOND_SPIDER_EVA_3:  return Model.BOND_SPIDER_EVA_3_SBL;
                                    case HwInfoTrial.BOND_D_DVT_2_0_PRE: return Model.BOND_D_DVT_2_0_PRE_SBL;
                                    case HwInfoTrial.BOND_D_DVT_2_0:     return Model.BOND_D_DVT_2_0_SBL;
                                    case HwInfoTrial.BOND_D_DVT_2_5:     return Model.BOND_D_DVT_2_5_SBL;
                                }
                                // Leaving the generation switch hands an unlisted trial to the
                                // unknown-SBL return below, rather than falling through to another
                                // generation's list.
                                break;

                            case HwInfoGeneration.BOND_FINAL_DESIGN:
                                switch (Trial)
                                {
                                    case HwInfoTrial.BOND_F_EVT_1_0: return Model.BOND_F_EVT_1_0_SBL;
                                    case HwInfoTrial.BOND_F_EVT_2_0: return Model.BOND_F_EVT_2_0_SBL;
                                    case HwInfoTrial.BOND_F_EVT_3_0: return Model.BOND_F_EVT_3_0_SBL;
                                    case HwInfoTrial.BOND_F_DVT_1_0: return Model.BOND_F_DVT_1_0_SBL;
                                    case HwInfoTrial.BOND_F_DVT_1_1: return Model.BOND_F_DVT_1_1_SBL;
                                    case HwInfoTrial.BOND_F_DVT_1_2: return Model.BOND_F_DVT_1_2_SBL;
                                    case HwInfoTrial.BOND_F_DVT_2_0: return Model.BOND_F_DVT_2_0_SBL;
                                    case HwInfoTrial.BOND_F_DVT_2_1: return Model.BOND_F_DVT_2_1_SBL;
                                    case HwInfoTrial.BOND_F_DVT_2_2: return Model.BOND_F_DVT_2_2_SBL;
                                    case HwInfoTrial.BOND_F_DVT_3_0: return Model.BOND_F_DVT_3_0_SBL;
                                    case HwInfoTrial.BOND_PVT_1_0:   return Model.BOND_PVT_1_0_SBL;
                                    case HwInfoTrial.BOND_PVT_2_0:   return Model.BOND_PVT_2_0_SBL;
                                    case HwInfoTrial.BOND_MP:        return Model.BOND_MP_SBL;
                                    case HwInfoTrial.BOND_MP_VA2:    return Model.BOND_MP_VA2_SBL;
                                    case HwInfoTrial.BOND_MP_VA3:    return Model.BOND_MP_VA3_SBL;
                                    case HwInfoTrial.BOND_MP_VA4:    return Model.BOND_MP_VA4_SBL;
                                }
                                break;

                            case HwInfoGeneration.BOND_B2:
                                switch (Trial)
                                {
                                    case HwInfoTrial.BOND_B2_EVT_1_0:     return Model.BOND_B2_EVT_1_0_SBL;
                                    case HwInfoTrial.BOND_B2_EVT_2_0:     return Model.BOND_B2_EVT_2_0_SBL;
                                    case HwInfoTrial.BOND_B2_EVT_2_1:     return Model.BOND_B2_EVT_2_1_SBL;
                                    case HwInfoTrial.BOND_B2_EMS1_DVT1_0: return Model.BOND_B2_EMS1_DVT1_0_SBL;
                                    case HwInfoTrial.BOND_B2_EMS2_DVT1_0: return Model.BOND_B2_EMS2_DVT1_0_SBL;
                                    case HwInfoTrial.BOND_B2_EMS1_DVT2_0: return Model.BOND_B2_EMS1_DVT2_0_SBL;
                                    case HwInfoTrial.BOND_B2_EMS2_DVT2_0: return Model.BOND_B2_EMS2_DVT2_0_SBL;
                                    case HwInfoTrial.BOND_B2_EMS2_DVT1_5: return Model.BOND_B2_EMS2_DVT1_5_SBL;
                                    case HwInfoTrial.BOND_B2_EMS1_PVT1_0: return Model.BOND_B2_EMS1_PVT1_0_SBL;
                                    case HwInfoTrial.BOND_B2_EMS2_PVT1_0: return Model.BOND_B2_EMS2_PVT1_0_SBL;
                                    case HwInfoTrial.BOND_B2_EMS1_PVT1_1: return Model.BOND_B2_EMS1_PVT1_1_SBL;
                                    case HwInfoTrial.BOND_B2_EMS2_PVT1_1: return Model.BOND_B2_EMS2_PVT1_1_SBL;
                                    case HwInfoTrial.BOND_B2_EMS1_MP:     return Model.BOND_B2_EMS1_MP_SBL;
                                    case HwInfoTrial.BOND_B2_EMS2_MP:     return Model.BOND_B2_EMS2_MP_SBL;
                                }
                                break;
                        }
                        return Model.BOND_UNKNOWN_SBL;

                    case Pid.BOND_MAIN:
                        switch (Generation)
                        {
                            // Only the main product ID recognises the proto and fighter
                            // generations. With the SBL ID they end as BOND_UNKNOWN_SBL.
                            case HwInfoGeneration.BOND_PROTO_5_0:
                                switch (Trial)
                                {
                                    case HwInfoTrial.BOND_PROTO_5_0: return Model.BOND_PROTO_5_0;
                                    case HwInfoTrial.BOND_PROTO_5_1: return Model.BOND_PROTO_5_1;
                                }
                                break;

                            case HwInfoGeneration.BOND_FIGHTER:
                                switch (Trial)
                                {
                                    case HwInfoTrial.BOND_EVT_1_0: return Model.BOND_EVT_1_0;
                                    case HwInfoTrial.BOND_EVT_2_0: return Model.BOND_EVT_2_0;
                                    case HwInfoTrial.BOND_DVT_0_5: return Model.BOND_DVT_0_5;
                                }
                                break;

                            case HwInfoGeneration.PPR_SPIDER:
                                switch (Trial)
                                {
                                    case HwInfoTrial.BOND_SPIDER_EVA_1:  return Model.BOND_SPIDER_EVA_1_MAIN;
                                    case HwInfoTrial.BOND_SPIDER_EVA_2:  return Model.BOND_SPIDER_EVA_2_MAIN;
                                    case HwInfoTrial.BOND_D_EVT_3_0:     return Model.BOND_D_EVT_3_0_MAIN;
                                    case HwInfoTrial.BOND_D_DVT_1_0:     return Model.BOND_D_DVT_1_0_MAIN;
                                    case HwInfoTrial.BOND_D_EVT_4_0:     return Model.BOND_D_EVT_4_0_MAIN;
                                    case HwInfoTrial.BOND_SPIDER_EVA_3:  return Model.BOND_SPIDER_EVA_3_MAIN;
                                    case HwInfoTrial.BOND_D_DVT_2_0_PRE: return Model.BOND_D_DVT_2_0_PRE_MAIN;
                                    case HwInfoTrial.BOND_D_DVT_2_0:     return Model.BOND_D_DVT_2_0_MAIN;
                                    case HwInfoTrial.BOND_D_DVT_2_5:     return Model.BOND_D_DVT_2_5_MAIN;
                                }
                                break;

                            case HwInfoGeneration.BOND_FINAL_DESIGN:
                                switch (Trial)
                                {
                                    case HwInfoTrial.BOND_F_EVT_1_0: return Model.BOND_F_EVT_1_0_MAIN;
                                    case HwInfoTrial.BOND_F_EVT_2_0: return Model.BOND_F_EVT_2_0_MAIN;
                                    case HwInfoTrial.BOND_F_EVT_3_0: return Model.BOND_F_EVT_3_0_MAIN;
                                    case HwInfoTrial.BOND_F_DVT_1_0: return Model.BOND_F_DVT_1_0_MAIN;
                                    case HwInfoTrial.BOND_F_DVT_1_1: return Model.BOND_F_DVT_1_1_MAIN;
                                    case HwInfoTrial.BOND_F_DVT_1_2: return Model.BOND_F_DVT_1_2_MAIN;
                                    case HwInfoTrial.BOND_F_DVT_2_0: return Model.BOND_F_DVT_2_0_MAIN;
                                    case HwInfoTrial.BOND_F_DVT_2_1: return Model.BOND_F_DVT_2_1_MAIN;
                                    case HwInfoTrial.BOND_F_DVT_2_2: return Model.BOND_F_DVT_2_2_MAIN;
                                    case HwInfoTrial.BOND_F_DVT_3_0: return Model.BOND_F_DVT_3_0_MAIN;
                                    case HwInfoTrial.BOND_PVT_1_0:   return Model.BOND_PVT_1_0_MAIN;
                                    case HwInfoTrial.BOND_PVT_2_0:   return Model.BOND_PVT_2_0_MAIN;
                                    case HwInfoTrial.BOND_MP:        return Model.BOND_MP_MAIN;
                                    case HwInfoTrial.BOND_MP_VA2:    return Model.BOND_MP_VA2_MAIN;
                                    case HwInfoTrial.BOND_MP_VA3:    return Model.BOND_MP_VA3_MAIN;
                                    case HwInfoTrial.BOND_MP_VA4:    return Model.BOND_MP_VA4_MAIN;
                                }
                                break;

                            case HwInfoGeneration.BOND_B2:
                                switch (Trial)
                                {
                                    case HwInfoTrial.BOND_B2_EVT_1_0:     return Model.BOND_B2_EVT_1_0_MAIN;
                                    case HwInfoTrial.BOND_B2_EVT_2_0:     return Model.BOND_B2_EVT_2_0_MAIN;
                                    case HwInfoTrial.BOND_B2_EVT_2_1:     return Model.BOND_B2_EVT_2_1_MAIN;
                                    case HwInfoTrial.BOND_B2_EMS1_DVT1_0: return Model.BOND_B2_EMS1_DVT1_0_MAIN;
                                    case HwInfoTrial.BOND_B2_EMS2_DVT1_0: return Model.BOND_B2_EMS2_DVT1_0_MAIN;
                                    case HwInfoTrial.BOND_B2_EMS1_DVT2_0: return Model.BOND_B2_EMS1_DVT2_0_MAIN;
                                    case HwInfoTrial.BOND_B2_EMS2_DVT2_0: return Model.BOND_B2_EMS2_DVT2_0_MAIN;
                                    case HwInfoTrial.BOND_B2_EMS2_DVT1_5: return Model.BOND_B2_EMS2_DVT1_5_MAIN;
                                    case HwInfoTrial.BOND_B2_EMS1_PVT1_0: return Model.BOND_B2_EMS1_PVT1_0_MAIN;
                                    case HwInfoTrial.BOND_B2_EMS2_PVT1_0: return Model.BOND_B2_EMS2_PVT1_0_MAIN;
                                    case HwInfoTrial.BOND_B2_EMS1_PVT1_1: return Model.BOND_B2_EMS1_PVT1_1_MAIN;
                                    case HwInfoTrial.BOND_B2_EMS2_PVT1_1: return Model.BOND_B2_EMS2_PVT1_1_MAIN;
                                    case HwInfoTrial.BOND_B2_EMS1_MP:     return Model.BOND_B2_EMS1_MP_MAIN;
                                    case HwInfoTrial.BOND_B2_EMS2_MP:     return Model.BOND_B2_EMS2_MP_MAIN;
                                }
                                break;
                        }
                        return Model.BOND_UNKNOWN_MAIN;

                    default:
                        return Model.UNKNOWN;
                }
            }
        }

        /// <summary>
        /// 表示用デバイス名
        /// </summary>
        public string DeviceName
        {
            get
            {
                // Builds display text from the enum member name by ordered replacements. Order
                // matters because each rule sees the output of the ones before it.
                // BOND_F_DVT_1_2_MAIN becomes BOND F-DVT 1_2_MAIN, then loses _MAIN, and the final
                // rule turns the remaining underscore into a dot: BOND F-DVT 1.2.
                // BOND_B2_EMS1_DVT1_0_SBL ends as BOND B2 EMS1.DVT1.0 (SBL) because _SBL is
                // replaced before the catch-all rule.
                return ConnectedDevice.ToString()
                    .Replace("BOND_", "BOND ")
                    .Replace("SPIDER_", "SPIDER ")
                    .Replace("B2_", "B2 ")
                    .Replace("STEP2", "Step2")
                    .Replace("D_EVT_", "D-EVT ")
                    .Replace("D_DVT_", "D-DVT ")
                    .Replace("D_PVT_", "D-PVT ")
                    .Replace("F_EVT_", "F-EVT ")
                    .Replace("F_DVT_", "F-DVT ")
                    .Replace("F_PVT_", "F-PVT ")
                    .Replace("PROTO_", "PROTO ")
                    .Replace("GENRI_", "GENRI ")
                    .Replace("EVA_", "EVA ")
                    .Replace("EVT_", "EVT ")
                    .Replace("EVT1U_", "EVT1U ")
                    .Replace("EVT2U_", "EVT2U ")
                    .Replace("DVT_", "DVT ")
                    .Replace("PVT_", "PVT ")
                    .Replace("UNKNOWN", "Unknown")
                    .Replace("FINAL_DESIGN", "Final Design")
                    .Replace("_DFU", " (DFU)")
                    .Replace("_PBL", " (PBL)")
                    .Replace("_SBL", " (SBL)")
                    .Replace("_MAIN", "")
                    .Replace("_PRE", " Pre")
                    .Replace("MP_VA", "MP VA")
                    .Replace("_", ".");
            }
        }

        #endregion

        /// <summary>
        /// デバイスパケット処理用.
        /// </summary>
        public DeviceCtrl()
        {
            // Starts with all-zero device and firmware data, so before SetDeviceInfo the product
            // ID is 0 and ConnectedDevice returns UNKNOWN.
            m_DeviceInfo = new DeviceInfo();
            m_FwInfo     = new FirmwareInfo();
            m_InputReportList  = new List<byte[]>();
            m_InputReportList2  = new List<byte[]>();
            m_CrcErrorCount = 0;

            m_inputReportOffset = new InputReportOffsetVal();

            // Every fixed-length FwInfo array must exist before any read: the identity readers
            // copy into them with Array.Copy, and GetFirmInfo copies exactly DeviceInfo.Length
            // bytes from the firmware report.
            m_FwInfo.DeviceInfo = new byte[DEVICE_INFO_LENGTH];
            m_FwInfo.PcbaIdFull = new byte[PCBAID_FULL_LENGTH];
            m_FwInfo.IrIcFwVersion = new byte[IR_IC_FW_VER_LENGTH];
            m_FwInfo.IrIcBootloaderVersion = new byte[IR_IC_FW_BL_LENGTH];
            m_FwInfo.SerialNumber = new byte[SERIAL_NUMBER_LENGTH];
            m_FwInfo.AsemblePartsInfo = new byte[ASSEMBLE_PARTS_INFO_LENGTH];
            m_FwInfo.BatteryBarcode = new byte[BATTERY_BARCODE_LENGTH];
            m_FwInfo.VcmLeftBarcode = new byte[VCM_BARCODE_LENGTH];
            m_FwInfo.VcmRightBarcode = new byte[VCM_BARCODE_LENGTH];
            // Placeholder text shown until GetIndividualDataVerifyStatus or SetDeviceInfo replaces
            // it.
            m_FwInfo.IndividualDataVerifyStatus = "no data";

            m_logWriter = null;
        }

        ///<summary>
        /// 文字列をbyte配列に変換した。
        /// </summary>
        public bool TextToArray(string SourseStr, ref Byte[] dataArray, int CenterLength, out int Count)
        {
            // Parses space-separated hex byte tokens, so "0A ff 3" yields {0x0A, 0xFF, 0x03} with
            // Count 3. It stops after CenterLength bytes and ignores the rest. A token that is not
            // plain hex or exceeds 0xFF, such as "0x0A" or "100", makes it return false and leave
            // dataArray unchanged. In that case Count still holds the number of bytes parsed
            // before the bad token.
            Count = 0;
            // The appended space ends the last token with a delimiter like every other token, so
            // the IndexOf loop finds it.
            String dataStr = string.Copy(SourseStr) + " ";
            List<byte> dataBuffer = new List<byte>();

            int Hit;
            bool Result = true;

            while (((Hit = dataStr.IndexOf(" ")) != -1) && (Count < CenterLength))
            {
                // Hit is 0 when the remaining text starts with a space. That happens after every
                // token, because the token branch removes the token but leaves its separator.
                if (Hit > 0)
                {
                    byte value = 0;
                    string dataText = dataStr.Substring(0, Hit);
                    dataStr = dataStr.Remove(0, Hit);
                    bool StaRes = true;

                    try
                    {
                        value = byte.Parse(dataText, System.Globalization.NumberStyles.HexNumber);
                    }
                    catch (System.FormatException)
                    {
                        StaRes = false;
                    }
                    catch (System.OverflowException)
                    {
                        StaRes = false;
                    }

                    if (StaRes)
                    {
                        dataBuffer.Add(value);
                        Count++;
                    }
                    else
                    {
                        Result = false;
                        break;
                    }
                }
                else
                {
                    // Drops one separator per pass, so runs of several spaces are consumed over
                    // several iterations without producing empty tokens.
                    dataStr = dataStr.Remove(0, 1);
                }
            }

            if (Result)
            {
                // dataArray is replaced only on full success, by a new array of exactly Count
                // bytes; its previous contents and length are discarded.
                dataArray = dataBuffer.ToArray();
                return Result;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// HIDデバイス Open処理
        /// </summary>
        public void HidDeviceOpen(string device_name, bool useInputReport = true)
        {
            Statistics timer = new Statistics();

            // Open
            m_hHidDeviceObject = Win32Api.CreateFile(
                device_name,       //対象のデバイスファイル名(path)
                Win32Api.GENERIC_WRITE | Win32Api.GENERIC_READ,  //アクセスフラグ(GENERIC_READ | GENERIC_WRITE)
                Win32Api.FILE_SHARE_READ | Win32Api.FILE_SHARE_WRITE, // 共有フラグ
                IntPtr.Zero,       //セキュリティフラグ
                Win32Api.OPEN_EXISTING,  //作成フラグ(OPEN_EXISTING)
                0,                 //属性とフラグ
                IntPtr.Zero        //テンプレートファイルのハンドル
            );

            // A second handle to the same path is opened so that ReadThread's blocking reads use a
            // handle of their own, while feature and output reports go through the first one.
            m_hHidDeviceObjectInputReport = Win32Api.CreateFile(
                device_name,    //対象のデバイスファイル名(path)
                Win32Api.GENERIC_WRITE | Win32Api.GENERIC_READ, //アクセスフラグ(GENERIC_READ | GENERIC_WRITE)
                Win32Api.FILE_SHARE_READ | Win32Api.FILE_SHARE_WRITE, // 共有フラグ
                IntPtr.Zero,    //セキュリティフラグ
                Win32Api.OPEN_EXISTING,  //作成フラグ(OPEN_EXISTING)
                0,              //属性とフラグ
                IntPtr.Zero     //テンプレートファイルのハンドル
            );

            // Nothing below runs unless both opens succeed. On failure the invalid handles stay
            // stored, so ConnectingFlag reads false and HidDeviceClose skips closing them.
            if(!m_hHidDeviceObject.IsInvalid && !m_hHidDeviceObjectInputReport.IsInvalid)
            {
                // Device info is gathered here only while the USB flag is false, as it is on a new
                // instance. Once SetDeviceInfo has been called with usb true, reopening leaves
                // that information as it was.
                if (!m_DeviceInfo.USB)
                {
                    // Called with usb false and an empty container ID. A handle set up this way is
                    // treated as Bluetooth for framing, CRC checking and input-report offsets.
                    SetDeviceInfo(m_hHidDeviceObject, device_name, false, "", false);
                }

                // Sets the driver's input buffer count on the reading handle before any reads
                // start.
                Win32Api.HidD_SetNumInputBuffers(m_hHidDeviceObjectInputReport, INPUT_REPORT_BUFFER_SIZE);
                if (useInputReport)
                {
                    // Input Report読み込みスレッド生成
                    m_readThread = new Thread(ReadThread);
                    // The reader starts before the display thread, which only forwards what the
                    // reader has queued. Each start is followed by a 50 ms pause before returning.
                    m_readThread.Start();
                    Thread.Sleep(50);

                    // Input Reportを一定周期で表示するスレッド生成
                    m_showInputReportThread = new Thread(ShowInputReportThread);
                    m_showInputReportThread.Start();
                    Thread.Sleep(50);
                }
            }
        }

        /// <summary>
        /// HIDデバイス Close処理
        /// </summary>
        public void HidDeviceClose()
        {
            // Closes the feature handle first. While the input handle is still valid, both threads
            // are aborted and then the input handle is closed and nulled.
            if (m_hHidDeviceObject != null && !m_hHidDeviceObject.IsInvalid)
            {
                m_hHidDeviceObject.Close();
                m_hHidDeviceObject = null;
            }
            // An invalid or null input handle means no threads were started by HidDeviceOpen, so
            // thread handling is skipped together with the close.
            if (m_hHidDeviceObjectInputReport != null && !m_hHidDeviceObjectInputReport.IsInvalid)
            {
                if (m_readThread != null)
                {
                    m_readThread.Abort();
                    m_readThread = null;
                }

                if (m_showInputReportThread != null)
                {
                    m_showInputReportThread.Abort();
                    m_showInputReportThread = null;
                }

                m_hHidDeviceObjectInputReport.Close();
                m_hHidDeviceObjectInputReport = null;
            }
        }

        /// <summary>
        /// Input Reportのオフセットをデバイスの種別で切替える
        /// </summary>
        private void SetInputReportOffset(bool usb)
        {
            // Bluetooth reports carry header bytes before the USB-layout fields: one for PPR and
            // two for the older format. With the older format, gyroPitch lands at 16 + 2 = 18;
            // over USB it stays at 16.
            int btOffset = usb ? 0x00 : this.IsBtPpr ? 0x01 : 0x02;

            // Only main-firmware models have an input layout to map. PBL, SBL, DFU and unknown
            // models return before any field is written and keep earlier offsets.
            switch (ConnectedDevice)
            {
                case Model.BOND_PROTO_5_0:
                case Model.BOND_PROTO_5_1:
                case Model.BOND_EVT_1_0:
                case Model.BOND_EVT_2_0:
                case Model.BOND_DVT_0_5:
                case Model.BOND_SPIDER_EVA_1_MAIN:
                case Model.BOND_SPIDER_EVA_2_MAIN:
                case Model.BOND_D_EVT_3_0_MAIN:
                case Model.BOND_D_DVT_1_0_MAIN:
                case Model.BOND_D_EVT_4_0_MAIN:
                case Model.BOND_SPIDER_EVA_3_MAIN:
                case Model.BOND_D_DVT_2_0_PRE_MAIN:
                case Model.BOND_D_DVT_2_0_MAIN:
                case Model.BOND_D_DVT_2_5_MAIN:
                case Model.BOND_F_EVT_1_0_MAIN:
                case Model.BOND_F_EVT_2_0_MAIN:
                case Model.BOND_F_EVT_3_0_MAIN:
                case Model.BOND_F_DVT_1_0_MAIN:
                case Model.BOND_F_DVT_1_1_MAIN:
                case Model.BOND_F_DVT_1_2_MAIN:
                case Model.BOND_F_DVT_2_0_MAIN:
                case Model.BOND_F_DVT_2_1_MAIN:
                case Model.BOND_F_DVT_2_2_MAIN:
                case Model.BOND_F_DVT_3_0_MAIN:
                case Model.BOND_PVT_1_0_MAIN:
                case Model.BOND_PVT_2_0_MAIN:
                case Model.BOND_MP_MAIN:
                case Model.BOND_MP_VA2_MAIN:
                case Model.BOND_MP_VA3_MAIN:
                case Model.BOND_MP_VA4_MAIN:
                case Model.BOND_B2_EVT_1_0_MAIN:
                case Model.BOND_B2_EVT_2_0_MAIN:
                case Model.BOND_B2_EVT_2_1_MAIN:
                case Model.BOND_B2_EMS1_DVT1_0_MAIN:
                case Model.BOND_B2_EMS2_DVT1_0_MAIN:
                case Model.BOND_B2_EMS1_DVT2_0_MAIN:
                case Model.BOND_B2_EMS2_DVT2_0_MAIN:
                case Model.BOND_B2_EMS2_DVT1_5_MAIN:
                case Model.BOND_B2_EMS1_PVT1_0_MAIN:
                case Model.BOND_B2_EMS2_PVT1_0_MAIN:
                case Model.BOND_B2_EMS1_PVT1_1_MAIN:
                case Model.BOND_B2_EMS2_PVT1_1_MAIN:
                case Model.BOND_B2_EMS1_MP_MAIN:
                case Model.BOND_B2_EMS2_MP_MAIN:
                case Model.BOND_UNKNOWN_MAIN:
                    break;

                default:
                    // PBL/SBL/DFUは設定なし
                    return;
            }

            // The report ID is always at index 0, because the shift applies only to the fields
            // after it.
            m_inputReportOffset.reportId          = 0;
            m_inputReportOffset.analogStickLX     = (byte)(1 + btOffset);
            m_inputReportOffset.analogStickLY     = (byte)(2 + btOffset);
            m_inputReportOffset.analogStickRX     = (byte)(3 + btOffset);
            m_inputReportOffset.analogStickRY     = (byte)(4 + btOffset);
            m_inputReportOffset.analogTriggerL    = (byte)(5 + btOffset);
            m_inputReportOffset.analogTriggerR    = (byte)(6 + btOffset);
            m_inputReportOffset.sequenceNum       = (byte)(7 + btOffset);
            m_inputReportOffset.digitalKeys       = (byte)(8 + btOffset);
            m_inputReportOffset.incrementalNumber = (byte)(12 + btOffset);
            m_inputReportOffset.gyroPitch         = (byte)(16 + btOffset);
            m_inputReportOffset.gyroYaw           = (byte)(18 + btOffset);
            m_inputReportOffset.gyroRoll          = (byte)(20 + btOffset);
            m_inputReportOffset.accelX            = (byte)(22 + btOffset);
            m_inputReportOffset.accelY            = (byte)(24 + btOffset);
            m_inputReportOffset.accelZ            = (byte)(26 + btOffset);
            m_inputReportOffset.motionTimeStamp   = (byte)(28 + btOffset);
            m_inputReportOffset.motionTemperature = (byte)(32 + btOffset);
            m_inputReportOffset.touchData         = (byte)(33 + btOffset);
            m_inputReportOffset.atStatus0         = (byte)(42 + btOffset);
            m_inputReportOffset.atStatus1         = (byte)(43 + btOffset);
            m_inputReportOffset.hostTimestamp     = (byte)(44 + btOffset);
            m_inputReportOffset.atStatus2         = (byte)(48 + btOffset);
            m_inputReportOffset.deviceTimestamp   = (byte)(49 + btOffset);
            m_inputReportOffset.status0           = (byte)(53 + btOffset);
            m_inputReportOffset.status1           = (byte)(54 + btOffset);
            m_inputReportOffset.status2           = (byte)(55 + btOffset);
            m_inputReportOffset.aesCmac           = (byte)(56 + btOffset);

            // seqTag and crc32 are set only for PPR Bluetooth. Otherwise they keep whatever they
            // held before, zero on a fresh instance, even after switching from a PPR connection.
            if (!usb && this.IsBtPpr)
            {
                m_inputReportOffset.seqTag         = 1;
                m_inputReportOffset.crc32          = 74;
            }
        }

        /// <summary>
        /// デバイス情報設定.
        /// </summary>
        public bool SetDeviceInfo(SafeFileHandle hHidDeviceObject, string device_name, bool usb, string Id, bool isFwUpdate = false)
        {
            // Fills DeviceInfo and FwInfo for a handle in a fixed order: HID attributes, then
            // report lengths from the capabilities, then firmware info, then identity reads. The
            // order matters: GetFeatureReport accepts only buffers of exactly
            // FeatureReportByteLength, and the identity choices and input offsets depend on HwInfo
            // and MainFwVersion. False means attributes or capabilities failed; later failures
            // only leave fields at earlier values.
            nint lpData;

            // 基本情報
            m_DeviceInfo.USB = usb;
            m_DeviceInfo.DeviceName = device_name;

            Win32Api.HIDD_ATTRIBUTES attributes = new Win32Api.HIDD_ATTRIBUTES();
            if (Win32Api.HidD_GetAttributes(hHidDeviceObject, ref attributes))
            {
                m_DeviceInfo.VendorID = attributes.VendorID;
                m_DeviceInfo.ProductID = attributes.ProductID;
                m_DeviceInfo.VersionNo = attributes.VersionNumber;
            }
            else
            {
                return false;
            };

            Win32Api.HIDP_CAPS capabilities = new Win32Api.HIDP_CAPS();
            lpData = new nint();
            if (Win32Api.HidD_GetPreparsedData(hHidDeviceObject, ref lpData))
            {
                Int32 status = Win32Api.HidP_GetCaps(lpData, ref capabilities);
                // Preparsed data is freed right after GetCaps and before the status check, so both
                // branches release it.
                Win32Api.HidD_FreePreparsedData(lpData);

                if (Win32Api.HIDP_STATUS_SUCCESS == status)
                {
                    m_DeviceInfo.OutputReportByteLength = capabilities.OutputReportByteLength;
                    m_DeviceInfo.FeatureReportByteLength = capabilities.FeatureReportByteLength;
                    m_DeviceInfo.InputReportByteLength = capabilities.InputReportByteLength;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            // The result of GetFirmInfo is not checked. If the read fails, HwInfo and
            // MainFwVersion keep their prior values, zero on a fresh instance, and everything
            // below decides from those.
            GetFirmInfo(hHidDeviceObject);

            // During a firmware update only attributes, lengths and firmware info are refreshed.
            // The container ID, identity reads and input offsets are left untouched.
            if (!isFwUpdate)
            {
                m_DeviceInfo.strContainerId = Id;

                // Identity reads run only for firmware types 2 and 3. Other types go straight to
                // the offset setup.
                if ((m_FwInfo.FwType == 2) || (m_FwInfo.FwType == 3))
                {
                    // New-format devices read the 24-byte PCBA-ID plus the serial number, parts
                    // info, battery barcode and both VCM barcodes. Older ones read the 6-byte
                    // PCBA-ID only.
                    if (DoesEnableNewTracabilityInfo)
                    {
                        GetPcbaIdFull(hHidDeviceObject);
                        if (IsBond)
                        {
                            GetSerialNumber(hHidDeviceObject);
                            GetAssemblePartsInfo(hHidDeviceObject);
                            GetBatteryBarcode(hHidDeviceObject);
                            GetVcmBarcode(hHidDeviceObject, AdaptiveTriggerCtrlLR.BOTH);
                        }
                    }
                    else
                    {
                        GetPcbaId(hHidDeviceObject);
                    }

                    // These reads run for both formats, each as its own test-command exchange on
                    // the handle being set up, with a poll timeout of five seconds for the unique
                    // ID and MAC address.
                    GetUniqueId(hHidDeviceObject);
                    GetBdMacAddress(hHidDeviceObject);
                    GetBtPatchInfo(hHidDeviceObject);

                    // The individual-data check runs only over USB. Bluetooth connections get a
                    // fixed text instead.
                    if (usb)
                    {
                        GetIndividualDataVerifyStatus(hHidDeviceObject);
                    }
                    else
                    {
                        m_FwInfo.IndividualDataVerifyStatus = "not support";
                    }

                    // Cleared before the optional reads, so a side whose read fails or is skipped
                    // shows empty text rather than a previous device's value.
                    m_DeviceInfo.AtSerialNoLeft = "";
                    m_DeviceInfo.AtMotorInfoLeft = "";
                    m_DeviceInfo.AtSerialNoRight = "";
                    m_DeviceInfo.AtMotorInfoRight = "";

                    // Reads left then right into the DeviceInfo fields by reference, so each
                    // side's strings change only when its own reply is valid.
                    if (HasAdditionalAtTracabilityInfo)
                    {
                        Type2TracabilityInfoRead(hHidDeviceObject, AdaptiveTriggerCtrlLR.L, ref m_DeviceInfo.AtSerialNoLeft, ref m_DeviceInfo.AtMotorInfoLeft);
                        Type2TracabilityInfoRead(hHidDeviceObject, AdaptiveTriggerCtrlLR.R, ref m_DeviceInfo.AtSerialNoRight, ref m_DeviceInfo.AtMotorInfoRight);
                    }
                }

                // Runs after GetFirmInfo because the offsets depend on ConnectedDevice and
                // IsBtPpr, both derived from HwInfo.
                SetInputReportOffset(usb);
            }
            return true;
        }

        /// <summary>
        /// PCBA-ID取得
        /// </summary>
        private void GetPcbaId(SafeFileHandle hHidDeviceObject)
        {
            const short RESPONSE_SIZE_GET_PCBAID = 6;
            byte[] response = new byte[RESPONSE_SIZE_GET_PCBAID];
            // Reply bytes are little-endian: 01 02 03 04 05 06 assemble to 0x060504030201. On any
            // result other than COMPLETE, PcbaId keeps its old value.
            if (TestResult.TEST_RESULT_COMPLETE == this.SetGetTestCommand(hHidDeviceObject, TestDeviceId.SYSTEM, TestActionId.READ_PCBAID,
                                                                          ref response, RESPONSE_SIZE_GET_PCBAID, 5000))
            {
                m_FwInfo.PcbaId = ((ulong)response[0]) + ((ulong)response[1] << 8) + ((ulong)response[2] << 16) +
                                  ((ulong)response[3] << 24) + ((ulong)response[4] << 32) + ((ulong)response[5] << 40);
            }
        }

        /// <summary>
        /// The public overloads here run the same read on the feature handle, for use after the
        /// device is already set up.
        /// </summary>
        public void GetPcbaId()
        {
            GetPcbaId(this.m_hHidDeviceObject);
        }

        /// <summary>
        /// PCBA-ID Full取得
        /// </summary>
        private void GetPcbaIdFull(SafeFileHandle hHidDeviceObject)
        {
            const short RESPONSE_SIZE_GET_PCBAID_FULL = PCBAID_FULL_LENGTH;
            byte[] response = new byte[RESPONSE_SIZE_GET_PCBAID_FULL];
            // The full ID reply of 24 bytes fits in one result chunk. Any result other than
            // COMPLETE leaves PcbaIdFull as it was.
            if (TestResult.TEST_RESULT_COMPLETE == this.SetGetTestCommand(hHidDeviceObject, TestDeviceId.SYSTEM, TestActionId.READ_PCBAID_FULL,
                                                                          ref response, RESPONSE_SIZE_GET_PCBAID_FULL, 1000))
            {
                Array.Copy(response, m_FwInfo.PcbaIdFull, PCBAID_FULL_LENGTH);
            }
        }

        public void GetPcbaIdFull()
        {
            GetPcbaIdFull(this.m_hHidDeviceObject);
        }

        /// <summary>
        /// PCBA-ID Full用文字列生成
        /// </summary>
        public static string GetPcbaIdFullString(byte[] pcbaId, bool isAscii, int digits = 14)
        {
            string pcbaIdString = "";
            bool isOk;

            // ASCII IDs are decoded as Shift_JIS, trailing NULs are trimmed, and the characters
            // are reversed, so stored bytes 'C','B','A',0,0 give "ABC".
            if (isAscii)
            {
                pcbaIdString = new string(Encoding.GetEncoding("shift_jis").GetString(pcbaId).TrimEnd('\0').Reverse().ToArray());
            }
            else if (pcbaId.Length == PCBAID_FULL_LENGTH)
            {
                UInt64 pcbaId3 = 0;
                UInt64 pcbaId2 = 0;
                UInt64 pcbaId1 = 0;

                // Splits the 24 bytes into three 64-bit words at offsets 0, 8 and 16, with pcbaId1
                // as the lowest. If any conversion fails, the result is empty.
                isOk = CommonData.ByteArray2Uint64(pcbaId, 0, ref pcbaId1);
                isOk = isOk && CommonData.ByteArray2Uint64(pcbaId, 8, ref pcbaId2);
                isOk = isOk && CommonData.ByteArray2Uint64(pcbaId, 16, ref pcbaId3);

                if (isOk == false)
                {
                    return pcbaIdString;
                }

                pcbaIdString = "0x";
                // Spreads the requested digit count over the three words: the top word takes
                // anything above 32 and the middle anything above 16. With 14 digits the split is
                // 0, 0 and 14; with 20 it is 0, 4 and 16; with 40 it is 8, 16 and 16.
                int index3 = digits - 32 > 0 ? (digits - 32) : 0;
                int index2 = digits - 16 > 0 ? (digits - 16 - index3) : 0;
                int index1 = digits - index3 - index2;
                // A nonzero higher word is printed even when no digits were requested for it, and
                // then the widths of every lower word are raised to 16.
                if ((pcbaId3 != 0) || (index3 > 0))
                {
                    pcbaIdString += CommonString.GetDataHexString(pcbaId3, index3);
                    index2 = 16;
                    index1 = 16;
                }
                if ((pcbaId2 != 0) || (index2 > 0))
                {
                    pcbaIdString += CommonString.GetDataHexString(pcbaId2, index2);
                    index1 = 16;
                }
                pcbaIdString += CommonString.GetDataHexString(pcbaId1, index1);
            }

            return pcbaIdString;
        }

        /// <summary>
        /// シリアルナンバー取得
        /// </summary>
        private void GetSerialNumber(SafeFileHandle hHidDeviceObject)
        {
            const short RESPONSE_SIZE_SERIAL_NUMBER = SERIAL_NUMBER_LENGTH;
            byte[] response = new byte[RESPONSE_SIZE_SERIAL_NUMBER];
            // Each identity reader here copies the reply only on COMPLETE, with a one-second poll
            // timeout. On any other result the FwInfo buffer keeps its earlier bytes.
            if (TestResult.TEST_RESULT_COMPLETE == this.SetGetTestCommand(hHidDeviceObject, TestDeviceId.SYSTEM, TestActionId.READ_SERIAL_NUMBER,
                                                                          ref response, RESPONSE_SIZE_SERIAL_NUMBER, 1000))
            {
                Array.Copy(response, m_FwInfo.SerialNumber, SERIAL_NUMBER_LENGTH);
            }
        }

        /// <summary>
        /// アッシー部品情報
        /// </summary>
        private void GetAssemblePartsInfo(SafeFileHandle hHidDeviceObject)
        {
            const short RESPONSE_SIZE_ASSEMBLE_PARTS_INFO = ASSEMBLE_PARTS_INFO_LENGTH;
            byte[] response = new byte[RESPONSE_SIZE_ASSEMBLE_PARTS_INFO];
            if (TestResult.TEST_RESULT_COMPLETE == this.SetGetTestCommand(hHidDeviceObject, TestDeviceId.SYSTEM, TestActionId.READ_ASSEMBLE_PARTS_INFO,
                                                                          ref response, RESPONSE_SIZE_ASSEMBLE_PARTS_INFO, 1000))
            {
                Array.Copy(response, m_FwInfo.AsemblePartsInfo, ASSEMBLE_PARTS_INFO_LENGTH);
            }
        }

        /// <summary>
        /// バッテリーバーコード取得
        /// </summary>
        private void GetBatteryBarcode(SafeFileHandle hHidDeviceObject)
        {
            const short RESPONSE_SIZE_BATTERY_BARCODE = BATTERY_BARCODE_LENGTH;
            byte[] response = new byte[RESPONSE_SIZE_BATTERY_BARCODE];
            if (TestResult.TEST_RESULT_COMPLETE == this.SetGetTestCommand(hHidDeviceObject, TestDeviceId.SYSTEM, TestActionId.READ_BATTERY_BARCODE,
                                                                          ref response, RESPONSE_SIZE_BATTERY_BARCODE, 1000))
            {
                Array.Copy(response, m_FwInfo.BatteryBarcode, BATTERY_BARCODE_LENGTH);
            }
        }

        /// <summary>
        /// VCMバーコード取得
        /// </summary>
        private void GetVcmBarcode(SafeFileHandle hHidDeviceObject, AdaptiveTriggerCtrlLR ctrlLR = AdaptiveTriggerCtrlLR.BOTH)
        {
            const short RESPONSE_SIZE_VCM_BARCODE = VCM_BARCODE_LENGTH;
            byte[] response = new byte[RESPONSE_SIZE_VCM_BARCODE];
            // BOTH reads left then right, reusing one response buffer. A failed right read copies
            // nothing, so leftover left data is never stored as the right barcode.
            if ((AdaptiveTriggerCtrlLR.BOTH == ctrlLR) || (AdaptiveTriggerCtrlLR.L == ctrlLR))
            {
                if (TestResult.TEST_RESULT_COMPLETE == this.SetGetTestCommand(hHidDeviceObject, TestDeviceId.SYSTEM, TestActionId.READ_VCM_LEFT_BARCODE,
                                                                              ref response, RESPONSE_SIZE_VCM_BARCODE, 1000))
                {
                    Array.Copy(response, m_FwInfo.VcmLeftBarcode, VCM_BARCODE_LENGTH);
                }
            }
            // L skips this block and R skips the one above, so a single-side call leaves the other
            // side's barcode untouched.
            if ((AdaptiveTriggerCtrlLR.BOTH == ctrlLR) || (AdaptiveTriggerCtrlLR.R == ctrlLR))
            {
                if (TestResult.TEST_RESULT_COMPLETE == this.SetGetTestCommand(hHidDeviceObject, TestDeviceId.SYSTEM, TestActionId.READ_VCM_RIGHT_BARCODE,
                                                                              ref response, RESPONSE_SIZE_VCM_BARCODE, 1000))
                {
                    Array.Copy(response, m_FwInfo.VcmRightBarcode, VCM_BARCODE_LENGTH);
                }
            }
        }

        /// <summary>
        /// 製造情報        
        /// </summary>
        private bool Type2TracabilityInfoRead(SafeFileHandle hHidDeviceObject, AdaptiveTriggerCtrlLR ctrlLR, ref string serialNo, ref string motorInfo)
        {
            // Reads one adaptive trigger's tracability record. The side value is the single
            // parameter byte, and the 43-byte reply is taken from result byte 4 on. Only a
            // COMPLETE result with status byte 0 sets the outputs; otherwise the ref strings stay
            // as the caller set them and false is returned.
            bool isValid = false;

            if (!HasAdditionalAtTracabilityInfo)
            {
                return false;
            }

            // Get Factory Tracking information at Adaptive Trigger
            const byte SEND_SIZE = 1;
            const short RESPONSE_SIZE = 43;
            byte[] sendData = new byte[SEND_SIZE];
            byte[] response = new byte[RESPONSE_SIZE];

            // The enum value goes out as is: 1 for left and 2 for right.
            sendData[0] = (byte)ctrlLR;
            TestResult ret = this.SetGetTestCommand(hHidDeviceObject, TestDeviceId.ADAPTIVE_TRIGGER, TestActionId.READ_TRACABILITY_INFO,
                                                    sendData, SEND_SIZE, ref response, RESPONSE_SIZE, 1000, 0);

            switch (ret)
            {
                case TestResult.TEST_RESULT_COMPLETE:
                    // 0x00 in the first reply byte marks a valid record. Any other value is
                    // treated as no data.
                    isValid = (response[0] == 0x00);
                    if (isValid)
                    {
                        byte[] readSerialNo = new byte[7];
                        byte[] readMotorInfo = new byte[8];

                        // The serial is 7 raw bytes at reply offset 12 and the motor info 8 bytes
                        // at offset 19, so the two fields are adjacent.
                        Array.Copy(response, 12, readSerialNo, 0, readSerialNo.Length);
                        Array.Copy(response, 19, readMotorInfo, 0, readMotorInfo.Length);

                        // The serial text starts with U+202D (left-to-right override) and U+202C
                        // (pop directional formatting), two invisible Unicode direction controls,
                        // followed by two uppercase hex digits per byte. Bytes 0A 1B give 0A1B
                        // after those two characters.
                        serialNo = "\u202D\u202C";
                        foreach(byte data in readSerialNo)
                        {
                            serialNo += string.Format("{0:X2}",data);
                        }
                        // Motor info is decoded as Shift_JIS text with its NUL padding removed.
                        motorInfo = Encoding.GetEncoding("shift_jis").GetString(readMotorInfo).Replace("\0", "");
                    }
                    break;
            }

            return isValid;
        }

        /// <summary>
        /// UniqueID取得
        /// </summary>
        private void GetUniqueId(SafeFileHandle hHidDeviceObject)
        {
            const short RESPONSE_SIZE_UNIQUE_ID = 9;
            byte[] response = new byte[RESPONSE_SIZE_UNIQUE_ID];
            if (TestResult.TEST_RESULT_COMPLETE == this.SetGetTestCommand(hHidDeviceObject, TestDeviceId.SYSTEM, TestActionId.GET_MCU_UNIQUE_ID,
                                                                          ref response, RESPONSE_SIZE_UNIQUE_ID, 5000))
            {
                // The first reply byte is a status that must be 0. The 8-byte ID follows at offset
                // 1, which is why the reply is 9 bytes.
                if (response[0] != 0) return;
                CommonData.ByteArray2Uint64(response, 1, ref m_FwInfo.UniqueId);
            }
        }

        /// <summary>
        /// BD-Mac-Address取得
        /// </summary>
        private void GetBdMacAddress(SafeFileHandle hHidDeviceObject)
        {
            const short RESPONSE_SIZE_BD_ADDRESS = 6;
            byte[] response = new byte[RESPONSE_SIZE_BD_ADDRESS];
            if (TestResult.TEST_RESULT_COMPLETE == this.SetGetTestCommand(hHidDeviceObject, TestDeviceId.BLUETOOTH, TestActionId.READ_BDADR,
                                                                          ref response, RESPONSE_SIZE_BD_ADDRESS, 5000))
            {
                // Same little-endian assembly as the 6-byte PCBA-ID: the first reply byte becomes
                // the least significant byte of the 48-bit address.
                m_FwInfo.BdMacAddress = ((UInt64)response[0]) + ((UInt64)response[1] << 8) + ((UInt64)response[2] << 16) +
                ((UInt64)response[3] << 24) + ((UInt64)response[4] << 32) + ((UInt64)response[5] << 40);
            }
        }

        /// <summary>
        /// BT-Patch取得(BTファーム取得)
        /// </summary>
        public void GetBtPatchInfo()
        {
            GetBtPatchInfo(this.m_hHidDeviceObject);
        }

        public void GetBtPatchInfo(SafeFileHandle hHidDeviceObject)
        {
            // Reads feature report 0x22, the GET_MANUFACTURING_INFO ID, into a buffer of the full
            // feature length as GetFeatureReport requires. The patch version is taken from the
            // 32-bit field at byte 31, and only when the reply echoes the ID.
            byte[] byRet = new byte[m_DeviceInfo.FeatureReportByteLength];

            if ((GetFeatureReport(hHidDeviceObject, 0x22, ref byRet, (uint)byRet.Length) == true) && (byRet[0] == 0x22))
            {
                CommonData.ByteArray2Uint32(byRet, 31, ref m_FwInfo.BtPatchVersion,false);
            }
        }

        public void GetBdMacAddress()
        {
            GetBdMacAddress(this.m_hHidDeviceObject);
        }

        /// <summary>
        /// Individual data状態チェック
        /// </summary>
        public void GetIndividualDataVerifyStatus(SafeFileHandle hHidDeviceObject)
        {
            // Starts verification, then polls for its outcome every 50 ms. Status byte 2 of 0x01
            // means success, 0xF0 means still running, and anything else is failure. Twenty
            // running replies end the wait with a timeout text, which is roughly one second of
            // polling after the first pause.
            m_FwInfo.IndividualDataVerifyStatus = "no data";

            byte[] byRet = new byte[3];
            // Request is the SET_INDIVIDUAL_DATA ID 0x84 with parameter bytes 02 00.
            // SendFeatureReport uses its default CRC position if the connection is Bluetooth.
            byRet[0] = 0x84;
            byRet[1] = 0x02;
            byRet[2] = 0x00;

            // 個別データ設定
            if (!SendFeatureReport(hHidDeviceObject, byRet, (uint)byRet.Length, -1))
            {
                m_FwInfo.IndividualDataVerifyStatus = "Start Error";
                return;
            }

            Thread.Sleep(50);

            // 個別データ設定結果確認
            byRet = new byte[m_DeviceInfo.FeatureReportByteLength];
            bool bCont = true;
            int retry = 0;
            while (bCont)
            {
                if (GetFeatureReport(hHidDeviceObject, 0x85, ref byRet, (uint)byRet.Length) == false)
                {
                    m_FwInfo.IndividualDataVerifyStatus = "Get Error";
                    return;
                }
                // The status byte sits at index 2 of the GET_INDIVIDUAL_DATA_RESULT (0x85) reply.
                if (byRet[2] == 0x01)
                {
                    m_FwInfo.IndividualDataVerifyStatus = "Successful";
                    bCont = false;
                    return;
                }
                else if (byRet[2] == 0xf0)
                {
                    // retry counts only running replies. A read error or any other status ends the
                    // loop at once.
                    if(++retry >= 20)
                    {
                        m_FwInfo.IndividualDataVerifyStatus = "Retry Timeout";
                        return;
                    }
                }
                else
                {
                    m_FwInfo.IndividualDataVerifyStatus = "Fail";
                    bCont = false;
                    return;
                }

                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// ファーム情報取得（PBL/SBL/MAIN)
        /// </summary>
        private void GetFirmInfoForPs4(SafeFileHandle hHidDeviceObject)
        {
            // Decodes the older-family firmware report 0xA3: build date as 16 characters from byte
            // 1, build time as 17 characters from byte 17, then version, series, device release
            // and code-size fields between bytes 33 and 48. Nothing changes unless the read
            // succeeds and the reply echoes the ID.
            byte[] byRet = new byte[m_DeviceInfo.FeatureReportByteLength];

            if (GetFeatureReport(hHidDeviceObject, (byte)ReportIdPs4.GET_FIRM_INFO, ref byRet, (uint)byRet.Length) == true
                && byRet[0] == (byte)ReportIdPs4.GET_FIRM_INFO)
            {
                CommonData.ByteArray2Uint16(byRet, 35, ref m_FwInfo.HwVersion);
                CommonData.ByteArray2Uint16(byRet, 43, ref m_FwInfo.SwSeries);
                CommonData.ByteArray2Uint32(byRet, 37, ref m_FwInfo.SwVersion, false);
                CommonData.ByteArray2Uint16(byRet, 41, ref m_FwInfo.SubSwVersion);

                m_FwInfo.BuildDate = "";
                for (int i = 0; i < 16; i++)
                {
                    // Convert.ToChar maps each byte to the character with the same code, so the
                    // text is taken byte for byte with no encoding step.
                    m_FwInfo.BuildDate += Convert.ToChar(byRet[i + 1]).ToString();
                }

                m_FwInfo.BuildTime = "";
                for (int i = 0; i < 17; i++)
                {
                    m_FwInfo.BuildTime += Convert.ToChar(byRet[i + 17]).ToString();
                }

                CommonData.ByteArray2Uint16(byRet, 33, ref m_FwInfo.BcdDevRel);
                CommonData.ByteArray2Uint32(byRet, 45, ref m_FwInfo.CodeSize, false);
            }
        }

        /// <summary>
        /// ファーム情報取得（Spider/Bond)
        /// </summary>
        private void GetFirmInfo(SafeFileHandle hHidDeviceObject)
        {
            // Decodes GET_FIRM_INFO: build date as 11 characters at bytes 1 to 11 and build time
            // as 8 characters at bytes 12 to 19. HwInfo and MainFwVersion drive nearly every
            // model, layout and tracability decision in this class, so those properties are
            // meaningful only after this read succeeds.
            byte[] byRet = new byte[m_DeviceInfo.FeatureReportByteLength];

            if ((GetFeatureReport(hHidDeviceObject, (byte)ReportId.GET_FIRM_INFO, ref byRet, (uint)byRet.Length) == true)
                && (byRet[0] == (byte)ReportId.GET_FIRM_INFO))
            {
                m_FwInfo.BuildDate = "";
                for (int i = 0; i < 11; i++)
                {
                    m_FwInfo.BuildDate += Convert.ToChar(byRet[i + 1]).ToString();
                }

                m_FwInfo.BuildTime = "";
                for (int i = 0; i < 8; i++)
                {
                    m_FwInfo.BuildTime += Convert.ToChar(byRet[i + 12]).ToString();
                }

                // FwType at 20, SwSeries at 22, HwInfo at 24 and MainFwVersion at 28 follow
                // directly after the build time.
                CommonData.ByteArray2Uint16(byRet, 20, ref m_FwInfo.FwType);
                CommonData.ByteArray2Uint16(byRet, 22, ref m_FwInfo.SwSeries);
                CommonData.ByteArray2Uint32(byRet, 24, ref m_FwInfo.HwInfo,false);
                CommonData.ByteArray2Uint32(byRet, 28, ref m_FwInfo.MainFwVersion,false);
                // Copies the 12 bytes at offsets 32 to 43 into the preallocated DeviceInfo array.
                System.Array.Copy(byRet, 32, m_FwInfo.DeviceInfo, 0, m_FwInfo.DeviceInfo.Length);

                // Update version and image info at bytes 44 to 46 are read for Bond. The SBL, DSP
                // and Spider DSP versions at 48, 52 and 56 are read for every device.
                if(IsBond)
                {
                    CommonData.ByteArray2Uint16(byRet, 44, ref m_FwInfo.UpdateVersion);
                    m_FwInfo.UpdateImageInfo = byRet[46];
                }
                CommonData.ByteArray2Uint32(byRet, 48, ref m_FwInfo.SblFwVersion,false);
                CommonData.ByteArray2Uint32(byRet, 52, ref m_FwInfo.DspFwVersion,false);
                CommonData.ByteArray2Uint32(byRet, 56, ref m_FwInfo.SpiderDspFwVersion,false);
            }
        }
        public void GetFirmInfo()
        {
            GetFirmInfo(this.m_hHidDeviceObject);
        }

        /// <summary>
        /// usecの間だけwhile文を抜けずwaitする 
        /// </summary>
        public void Sleep(ulong startCnt, uint usec)
        {
            // Busy-waits on the performance counter: elapsed microseconds are 1,000,000 times the
            // tick difference divided by the frequency. With a 10 MHz counter and usec 500, it
            // returns once 5,000 ticks have passed since startCnt. Thread.Sleep(0) only yields, so
            // the calling thread stays runnable for the whole wait.
            while (1000000 * (QueryPerformance.Count - startCnt) / QueryPerformance.Freq < usec)
            {
                System.Threading.Thread.Sleep(0);
                /* 他スレッド実行時間 */
            }
        }

        /// <summary>
        /// Output Reportを送信する .
        /// </summary>
        public bool SendOutputReport(byte[] report, uint length)
        {
            bool IsOkay = true;

            // Reports longer than the device's output length are refused, and so are calls made
            // when no handle is stored.
            if (length > m_DeviceInfo.OutputReportByteLength || m_hHidDeviceObject == null) return false;

            uint administerReportLength = length;

            byte[] IoBuffer;
            nint deviceReportPtr = Marshal.AllocHGlobal((int)m_DeviceInfo.OutputReportByteLength);

            // USB sends the caller's bytes as given. Bluetooth wraps them in a 79-byte frame whose
            // first byte is a fixed prefix that enters the CRC but is not sent.
            if (m_DeviceInfo.USB)
            {
                IoBuffer = new byte[length];
                Array.Copy(report, 0, IoBuffer, 0, IoBuffer.Length);
            }
            else
            {
                byte[] tempReport = new byte[79];
                tempReport[0] = 0xA2;
                if (IsBtPpr)
                {
                    // The Bluetooth report ID is written into the caller's array as well as into
                    // the frame, so the caller sees report[0] changed after the call.
                    report[0] = (byte)ReportId.OUTPUT_REPORT_BT_PPR;
                    tempReport[1] = report[0];
                    // The sequence goes in the high nibble. With m_btSeq4 at 17, 17 << 4 is 272
                    // and the byte cast keeps 0x10, so the value cycles every 16 reports. The next
                    // byte is fixed at 0x10.
                    tempReport[2] = (byte)(m_btSeq4++ << 4);
                    tempReport[3] = (byte)(1 << 4);
                }
                else
                {
                    report[0] = (byte)ReportId.OUTPUT_REPORT_BT;

                    // The mask-and-set steps start from zero and leave temp2 at 0xC0 and temp3 at
                    // 0x50, the older format's fixed header bytes.
                    byte temp2 = 0x00;
                    temp2 &= 0xBF;
                    temp2 |= 1 << 6;
                    temp2 &= 0x7F;
                    temp2 |= 1 << 7;
                    byte temp3 = 0x00;
                    temp3 &= 0xC7;
                    temp3 |= 0b101 << 4;

                    tempReport[1] = report[0];
                    tempReport[2] = temp2;
                    tempReport[3] = temp3;
                }

                // write the data to be sent, leaving the report ID, sequence and EOP blank
                Array.Copy(report, 1, tempReport, 4, length - 1);
                // Report data after the ID occupies frame bytes 4 to 74, room for 71 bytes. The
                // CRC covers frame bytes 0 to 74, prefix included, and is stored little-endian at
                // 75 to 78 after inverting the crc32 result.
                uint checksum = ~Win32Api.crc32(0xffffffff, ref tempReport, 75);
                tempReport[75] = (byte)(checksum & 0xff);
                tempReport[76] = (byte)((checksum >> 8) & 0xff);
                tempReport[77] = (byte)((checksum >> 16) & 0xff);
                tempReport[78] = (byte)((checksum >> 24) & 0xff);

                // The 78 bytes after the prefix are what is written for Bluetooth.
                IoBuffer = new byte[tempReport.Length - 1];
                Array.Copy(tempReport, 1, IoBuffer, 0, IoBuffer.Length);
            }

            // Logs exactly the bytes being sent, after any Bluetooth framing, numbered with the
            // shared row counter.
            if (m_logWriter != null && m_isOutputReportLog)
            {
                string[] temp = Array.ConvertAll<byte, string>(IoBuffer, delegate(byte data) { return data.ToString("X2"); });
                string strData = string.Join(",", temp);
                WriteLineLog(string.Format("OutputReport,{0},{1},{2}", TraceTime.Now, m_reportCount++, strData));
            }

            // The unmanaged buffer is allocated at the full output length and freed after the
            // write, whether or not WriteFile succeeded.
            Marshal.Copy(IoBuffer, 0, deviceReportPtr, IoBuffer.Length);
            if (!Win32Api.WriteFile(m_hHidDeviceObject, deviceReportPtr, m_DeviceInfo.OutputReportByteLength,
                                ref administerReportLength, IntPtr.Zero))
            {
                IsOkay = false;
            }
            Marshal.FreeHGlobal(deviceReportPtr);

            return IsOkay;
        }

        /// <summary>
        /// Featureレポートを送信する.
        /// </summary>
        public bool SendFeatureReport(byte[] featureReport, uint length, int crcOffset = -1)
        {
            // Public entry for the feature handle. The private overload also serves SetDeviceInfo,
            // which passes the handle it is setting up.
            return SendFeatureReport(m_hHidDeviceObject, featureReport, length, crcOffset);
        }
        private bool SendFeatureReport(SafeFileHandle hHidDeviceObject, byte[] report, uint length, int crcOffset = -1)
        {
            nint lpData;
            byte[] setStrData;
            bool isOk;

            // Reports longer than the feature length and a null handle are rejected before any
            // memory is allocated.
            if (length > m_DeviceInfo.FeatureReportByteLength || hHidDeviceObject == null) return false;

            // Create feature report
            lpData = Marshal.AllocHGlobal((int)m_DeviceInfo.FeatureReportByteLength);

            if (m_DeviceInfo.USB)
            {
                setStrData = new byte[length];
                System.Array.Copy(report, 0, setStrData, 0, (int)length);
            }
            else
            {
                // Without an explicit offset, the CRC takes the last four bytes of the full-length
                // report. With a 64-byte feature length the offset is 60: the CRC covers a fixed
                // prefix byte plus bytes 0 to 59 and fills bytes 60 to 63 little-endian.
                // CrcOffset.SET_BT_CONTROL moves it to bytes 44 to 47.
                if (crcOffset == -1)
                {
                    crcOffset = (int)(m_DeviceInfo.FeatureReportByteLength - sizeof(uint));
                }
                // Bluetooth always sends the full feature length, zero-padded after the caller's
                // bytes, while USB copies only length bytes.
                setStrData = new byte[(int)m_DeviceInfo.FeatureReportByteLength];
                Array.Copy(report, 0, setStrData, 0, (int)length);

                // CRC32
                byte[] crcData = new byte[m_DeviceInfo.FeatureReportByteLength + 1];
                // The prefix byte is part of the CRC input only. The bytes sent start with the
                // report ID.
                crcData[0] = 0x53;
                Array.Copy(setStrData, 0, crcData, 1, (int)length);
                uint crc = ~Win32Api.crc32(0xffffffff, ref crcData, (1 + crcOffset));

                // The four CRC bytes go least significant first, overwriting whatever the caller
                // placed at those positions.
                for (int i = 0; i < sizeof(uint); i++)
                {
                    setStrData[crcOffset + i] = (byte)((crc >> (8 * i)) & 0xff);
                }
            }


            // ログ出力
            if (m_logWriter != null && m_isSetFeatureReportLog)
            {
                string[] temp = Array.ConvertAll<byte, string>(setStrData, delegate (byte data) { return data.ToString("X2"); });
                string strData = string.Join(",", temp);
                WriteLineLog(string.Format("SetFeatureReport,{0},{1},{2}", TraceTime.Now, m_reportCount++, strData));
            }


            // The first byte contains report's id
            Marshal.Copy(setStrData, 0, lpData, setStrData.Length);
            isOk = Win32Api.HidD_SetFeature(hHidDeviceObject, lpData, m_DeviceInfo.FeatureReportByteLength);
            Marshal.FreeHGlobal(lpData);

            return isOk;
        }

        /// <summary>
        /// Featureレポートを取得する.
        /// </summary>
        public bool GetFeatureReport(byte id, ref byte[] featureReport, uint length)
        {
            // Public entry for the feature handle. Callers must size the array to
            // DevInfo.FeatureReportByteLength, or the call returns false.
            return GetFeatureReport(m_hHidDeviceObject, id, ref featureReport, length);
        }
        private bool GetFeatureReport(SafeFileHandle hHidDeviceObject, byte id, ref byte[] featureReport, uint length)
        {
            nint lpData;
            byte[] byData;
            bool isOk;

            // length must equal the device feature length exactly; any other value returns false
            // without any I/O.
            if (length != m_DeviceInfo.FeatureReportByteLength || hHidDeviceObject == null) return false;

            // Create feature report
            lpData = Marshal.AllocHGlobal((int)length);
            {
                byData = new byte[length];
                // Only the requested report ID is set; the rest of the request buffer is zero.
                byData[0] = id;
            }
            Marshal.Copy(byData, 0, lpData, (int)length);

            // The first byte contains report's id
            isOk = Win32Api.HidD_GetFeature(hHidDeviceObject, lpData, m_DeviceInfo.FeatureReportByteLength);
            // The buffer is copied back into featureReport whatever the result, so check the
            // return value before trusting the array.
            Marshal.Copy(lpData, featureReport, 0, (int)length);

            // ログ出力
            if (m_logWriter != null && m_isGetFeatureReportLog)
            {
                string[] temp = Array.ConvertAll<byte, string>(featureReport, delegate (byte data) { return data.ToString("X2"); });
                string strData = string.Join(",", temp);
                WriteLineLog(string.Format("GetFeatureReport,{0},{1},{2}", TraceTime.Now, m_reportCount++, strData));
            }

            // A reply with a different ID shows a modal error box but still returns true. Callers
            // such as GetFirmInfo therefore compare byte 0 themselves.
            if (isOk)
            {
                if (featureReport[0] != id)
                {
                    string message = string.Format("ReportID Compare Error\r\nSend ID     : {0}\r\nReceive ID : {1}",
                                                    id, featureReport[0]);
                    MessageBox.Show(message, "Get Feature Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            Marshal.FreeHGlobal(lpData);

            return isOk;
        }

        /// <summary>
        /// CRCエラーのカウントをクリア
        /// </summary>
        public void ClearCrcErrorCount()
        {
            m_CrcErrorCount = 0;
        }

        /// <summary>
        /// 入力レポートの同期処理を停止する
        /// </summary>
        public void StopReadInputReport()
        {
            // Stops both threads but keeps the input handle open and leaves any queued reports in
            // place. ReStartReadInputReport creates fresh threads on the same handle.
            if (m_readThread != null)
            {
                m_readThread.Abort();
                m_readThread = null;
            }

            if (m_showInputReportThread != null)
            {
                m_showInputReportThread.Abort();
                m_showInputReportThread = null;
            }
        }

        /// <summary>
        /// 入力レポートの同期処理を再開する
        /// </summary>
        public void ReStartReadInputReport()
        {
            // Only threads that were stopped are recreated. Unlike HidDeviceOpen, there are no
            // pauses after the starts.
            if (m_readThread == null)
            {
                m_readThread = new Thread(ReadThread);
                m_readThread.Start();
            }

            if (m_showInputReportThread == null)
            {
                m_showInputReportThread = new Thread(ShowInputReportThread);
                m_showInputReportThread.Start();
            }
        }

        private void ShowInputReportThread()
        {
            while (true)
            {
                List<byte[]> tempList;
                // Copies and clears the queue under one lock, so no report can be added between
                // the copy and the clear and lost.
                lock (m_InputReportList)
                {
                    tempList = new List<byte[]>(m_InputReportList);
                    m_InputReportList.Clear();
                }

                // An empty queue yields and loops straight back. Without the yield the loop has no point
                // where Mono can deliver HidDeviceClose's Thread.Abort safely, and the runtime crashes.
                if (tempList.Count == 0)
                {
                    Thread.Sleep(0);
                    continue;
                }

                // Only the batch's last report is checked. If its ID is neither the USB ID 0x01
                // nor the current Bluetooth input ID, the whole batch is dropped; otherwise the
                // whole batch is forwarded.
                if ((tempList[tempList.Count - 1][0] != 0x01) && (tempList[tempList.Count - 1][0] != BtInputReportId))
                {
                    continue;
                }

                // Locks on the destination list object, so consumers must lock the same object
                // that InputReportList2 returns.
                lock (m_InputReportList2)
                {
                    m_InputReportList2.AddRange(tempList);
                }
                // After a forward, a 1 ms sleep lets more reports collect before the next batch.
                Thread.Sleep(1);
            }
        }

        void ReadThread()
        {
            nint pPreparsedData;
            Win32Api.HIDP_CAPS capabilities = new Win32Api.HIDP_CAPS();
            pPreparsedData = new nint();
            bool checkCrcNg = false;

            // The read buffer is sized from the input handle's own capabilities. If preparsed data
            // cannot be obtained, the thread exits without reading anything.
            if (Win32Api.HidD_GetPreparsedData(m_hHidDeviceObjectInputReport, ref pPreparsedData))
            {
                Win32Api.HidP_GetCaps(pPreparsedData, ref capabilities);
                nint lpData = Marshal.AllocHGlobal((int)capabilities.InputReportByteLength);
                uint bytesRead = 0;

                // Loops until ReadFile fails, for example after the handle is closed, or until the
                // field is null. Each blocking read returns one input report, and bytesRead is its
                // length.
                while (m_hHidDeviceObjectInputReport != null &&
                        Win32Api.ReadFile(m_hHidDeviceObjectInputReport, lpData, capabilities.InputReportByteLength, ref bytesRead, IntPtr.Zero)
                    )
                {
                    Win32Api.GetTimebase();
                    if (bytesRead >= 1)
                    {
                        byte[] inputreportData = new byte[bytesRead];
                        Marshal.Copy(lpData, inputreportData, 0, (int)bytesRead);

                        byte reportId = inputreportData[0];
                        // Reports with other IDs are read and dropped without being queued or
                        // logged.
                        if (reportId == 1 || reportId == BtInputReportId)
                        {
                            if (!m_DeviceInfo.USB)
                            {
                                // Bluetooth input is checked as a 78-byte report. The CRC runs
                                // over a fixed prefix byte plus those 78 bytes, trailing checksum
                                // included, and the result is compared with a fixed constant
                                // rather than comparing stored checksum bytes.
                                bytesRead = 78;
                                byte[] checkCrc = new byte[1 + bytesRead];
                                checkCrc[0] = 0xA1;
                                Array.Copy(inputreportData, 0, checkCrc, 1, bytesRead);
                                checkCrcNg = Win32Api.crc32(0xFFFFFFFF, ref checkCrc, (int)(1 + bytesRead)) != 0xDEBB20E3;
                            }

                            // USB reports skip the check. checkCrcNg stays false for them, because
                            // only the Bluetooth branch sets it.
                            if (checkCrcNg == false)
                            {
                                lock (m_InputReportList)
                                {
                                    m_InputReportList.Add(inputreportData);
                                }
                            }
                            else
                            {
                                // Failed reports are counted and not queued, but they are still
                                // logged below with a CRC Error marker.
                                m_CrcErrorCount++;
                            }

                            // ログ出力
                            if (m_logWriter != null && m_isInputReportLog)
                            {
                                bool isWrite = true;
                                ulong nowCnt = 0;
                                // In interval mode a row is written only when at least m_interval
                                // ms have passed since the last written row, or when none has been
                                // written yet (m_startCnt is 0). At 100 ms with 1,000 reports a
                                // second, about one report in a hundred is logged.
                                if (m_isInterval)
                                {
                                    nowCnt = QueryPerformance.Count;
                                    isWrite = (1000 * (nowCnt - m_startCnt) / QueryPerformance.Freq >= m_interval) || (m_startCnt == 0);
                                }

                                if (isWrite)
                                {
                                    string[] temp = Array.ConvertAll<byte, string>(inputreportData, delegate (byte data) { return data.ToString("X2"); });
                                    string strData = string.Join(",", temp);
                                    if (checkCrcNg)
                                    {
                                        strData += ",CRC Error";
                                    }
                                    WriteLineLog(string.Format("InputReport,{0},{1},{2}", TraceTime.Now, m_reportCount++, strData));

                                    if (m_isInterval)
                                    {
                                        // The reference tick moves only when a row is actually
                                        // written, so skipped reports do not restart the interval.
                                        m_startCnt = nowCnt;
                                    }
                                }
                            }
                        }
                        inputreportData = null;
                    }
                    Thread.Sleep(0); // yield 
                }
                Marshal.FreeHGlobal(lpData);
                Win32Api.HidD_FreePreparsedData(pPreparsedData);
            }
        }

        /// <summary>
        /// ステータス取得
        /// </summary>
        public TestResult GetTestResult(ref byte[] featureReport, uint length, ulong timeoutMs)
        {
            // Polls GET_TEST_RESULT every 10 ms until status byte 3 reads COMPLETE or COMPLETE_2.
            // A failed read returns FAIL at once; a read with another ID or status keeps polling.
            // Elapsed milliseconds are 1,000 times the tick difference divided by the frequency,
            // so with a 10 MHz counter and 1,000 ms it gives up after 10,000,000 ticks.
            ulong startCnt = QueryPerformance.Count;

            while (true)
            {
                if (GetFeatureReport(m_hHidDeviceObject, (byte)(ReportId.GET_TEST_RESULT), ref featureReport, length))
                {
                    if (featureReport[0] == (byte)ReportId.GET_TEST_RESULT)
                    {
                        switch (featureReport[3])
                        {
                            case (byte)TestStatus.TEST_STATUS_COMPLETE:
                                return TestResult.TEST_RESULT_COMPLETE;

                            case (byte)TestStatus.TEST_STATUS_COMPLETE_2:
                                return TestResult.TEST_RESULT_COMPLETE_2;
                        }
                    }
                }
                else
                {
                    return TestResult.TEST_RESULT_FAIL;
                }

                // The timeout is measured from the start of this call, so each chunk poll in the
                // SetGetTestCommand loops gets a full timeout of its own.
                if (1000 * (QueryPerformance.Count - startCnt) / QueryPerformance.Freq >= timeoutMs)
                {
                    return TestResult.TEST_RESULT_TIMEOUT;
                }

                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// ステータス取得
        /// </summary>
        public TestResult GetTestResult(SafeFileHandle hHidDeviceObject, ref byte[] featureReport, uint length, ulong timeoutMs)
        {
            // Same polling as the overload above, on an explicit handle, without checking which
            // command the result belongs to.
            ulong startCnt = QueryPerformance.Count;

            while (true)
            {
                if (GetFeatureReport(hHidDeviceObject, (byte)(ReportId.GET_TEST_RESULT), ref featureReport, length))
                {
                    if (featureReport[0] == (byte)ReportId.GET_TEST_RESULT)
                    {
                        switch (featureReport[3])
                        {
                            case (byte)TestStatus.TEST_STATUS_COMPLETE:
                                return TestResult.TEST_RESULT_COMPLETE;

                            case (byte)TestStatus.TEST_STATUS_COMPLETE_2:
                                return TestResult.TEST_RESULT_COMPLETE_2;
                        }
                    }
                }
                else
                {
                    return TestResult.TEST_RESULT_FAIL;
                }

                if (1000 * (QueryPerformance.Count - startCnt) / QueryPerformance.Freq >= timeoutMs)
                {
                    return TestResult.TEST_RESULT_TIMEOUT;
                }

                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// ステータス取得
        /// </summary>
        public TestResult GetTestResult(TestDeviceId devicdId, TestActionId actionId, ref byte[] featureReport, uint length, ulong timeoutMs)
        {
            return GetTestResult(devicdId, actionId, m_hHidDeviceObject, ref featureReport, length, timeoutMs);
        }

        /// <summary>
        /// ステータス取得
        /// </summary>
        public TestResult GetTestResult(TestDeviceId devicdId, TestActionId actionId, SafeFileHandle hHidDeviceObject, ref byte[] featureReport, uint length, ulong timeoutMs)
        {
            // Also requires bytes 1 and 2 to echo the device and action that were sent, so a stale
            // result from a different command keeps the poll going instead of being taken as this
            // command's answer.
            ulong startCnt = QueryPerformance.Count;

            while (true)
            {
                if (GetFeatureReport(hHidDeviceObject, (byte)(ReportId.GET_TEST_RESULT), ref featureReport, length))
                {
                    if (featureReport[0] == (byte)ReportId.GET_TEST_RESULT
                        && featureReport[1] == (byte)devicdId
                        && featureReport[2] == (byte)actionId)
                    {
                        switch (featureReport[3])
                        {
                            case (byte)TestStatus.TEST_STATUS_COMPLETE:
                                return TestResult.TEST_RESULT_COMPLETE;

                            case (byte)TestStatus.TEST_STATUS_COMPLETE_2:
                                return TestResult.TEST_RESULT_COMPLETE_2;
                        }
                    }
                }
                else
                {
                    return TestResult.TEST_RESULT_FAIL;
                }

                if (1000 * (QueryPerformance.Count - startCnt) / QueryPerformance.Freq >= timeoutMs)
                {
                    return TestResult.TEST_RESULT_TIMEOUT;
                }

                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// NVSメモリ開始終了処理
        /// </summary>
        public bool NvsUnlockLock(TestActionId actionId)
        {
            // Lock sends the bare command, and unlock adds a fixed 4-byte parameter. Any other
            // action sends nothing and returns false. Neither waits for a test result; true means
            // only that the report went out.
            bool isOk = false;
            const byte BOND_MAGIC_NUMBER_SIZE = 4;
            byte[] sendData = new byte[BOND_MAGIC_NUMBER_SIZE];

            switch (actionId)
            {
                case TestActionId.NVS_LOCK:
                    isOk = SetTestCommand(TestDeviceId.MOEMORY, actionId);
                    break;

                case TestActionId.NVS_UNLOCK:
                    sendData[0] = 0x65; // マジックナンバー
                    sendData[1] = 0x32; // マジックナンバー
                    sendData[2] = 0x40; // マジックナンバー
                    sendData[3] = 0x0C; // マジックナンバー
                    isOk = SetTestCommand(TestDeviceId.MOEMORY, actionId, sendData, BOND_MAGIC_NUMBER_SIZE);
                    break;
            }

            return isOk;
        }

        /// <summary>
        /// Romでソフトウェアリセットを実行
        /// </summary>
        public bool SoftReset()
        {
            // True means only that the command report was sent; no result is polled.
            return SetTestCommand(TestDeviceId.SYSTEM, TestActionId.RESET);
        }

        /// <summary>
        /// テストコマンド送信(コマンドのみ)
        /// </summary>
        public bool SetTestCommand(TestDeviceId devicdId, TestActionId actionId)
        {
            bool isOk;
            const int NO_COMMAND_SIZE = 3;

            lock(m_testCmdLock)
            {
                // The buffer has the full feature length, but only the 3 header bytes are passed
                // as the length. On Bluetooth, SendFeatureReport zero-pads to the full length and
                // adds the CRC.
                byte[] sendData = new byte[DevInfo.FeatureReportByteLength];
                sendData[0] = (byte)ReportId.SET_TEST_COMMAND; // ReportID (SetTestCommand)
                sendData[1] = (byte)devicdId; // テストID
                sendData[2] = (byte)actionId; // 番号

                isOk = SendFeatureReport(sendData, NO_COMMAND_SIZE);
            }
            return isOk;
        }

        /// <summary>
        /// テストコマンド送信(コマンド+パラメータ)
        /// </summary>
        public bool SetTestCommand(TestDeviceId devicdId, TestActionId actionId, byte[] param, byte paramLength)
        {
            bool isOk;
            const int NO_COMMAND_SIZE = 3;

            lock(m_testCmdLock)
            {
                byte[] sendData = new byte[DevInfo.FeatureReportByteLength];
                sendData[0] = (byte)ReportId.SET_TEST_COMMAND; // ReportID (SetTestCommand)
                sendData[1] = (byte)devicdId; // テストID
                sendData[2] = (byte)actionId; // 番号
                // paramLength bytes go right after the 3-byte header. With paramLength 0, param is
                // never read, so null is accepted.
                if (paramLength > 0)
                {
                    Array.Copy(param, 0, sendData, NO_COMMAND_SIZE, paramLength);
                }

                isOk = SendFeatureReport(sendData, (uint)(NO_COMMAND_SIZE + paramLength));
            }

            return isOk;
        }

        public bool FunctionSendFeatureReport(byte[] cmd, byte cmdLength)
        {
            bool isOk;
            // Raw reports are sent as given. Only test commands take the shared lock, so they
            // cannot land between another thread's command and its result polling.
            if (cmd[0] == (byte)ReportId.SET_TEST_COMMAND)
            {
                lock(m_testCmdLock)
                {
                    isOk = SendFeatureReport(cmd, cmdLength);
                }
            }
            else
            {
                isOk = SendFeatureReport(cmd, cmdLength);
            }
            return isOk;
        }

        public bool FunctionGetFeatureReport(byte[] cmd, ref byte[] getData, ushort getDataLength,ulong timeoutMs)
        {
            bool isOk;

            // A GET_TEST_RESULT request gathers a possibly chunked reply without sending a command
            // first. Each chunk's 56 data bytes from offset 4 go to 56 times the chunk index in
            // getData. Any other ID reads a single report whose length must equal the feature
            // length.
            if (cmd[0] == (byte)ReportId.GET_TEST_RESULT)
            {
                lock(m_testCmdLock)
                {
                    byte[] responseData = new byte[DevInfo.FeatureReportByteLength];
                    TestResult ret;
                    const int RESPONSE_COMMAND_SIZE = 4;
                    byte responseCount = 0;

                    do
                    {
                        Array.Clear(responseData, 0, responseData.Length);
                        ret = GetTestResult(ref responseData, (uint)responseData.Length, timeoutMs);

                        switch (ret)
                        {
                            case TestResult.TEST_RESULT_COMPLETE_2:
                                Array.Copy(responseData, RESPONSE_COMMAND_SIZE, getData, (56 * responseCount++), 56);
                                break;

                            case TestResult.TEST_RESULT_COMPLETE:
                                // The final chunk copies only what remains. With getDataLength
                                // 130, two intermediate chunks fill bytes 0 to 111 and the final
                                // one copies 18. If more than 56 bytes remain when the final chunk
                                // arrives, only 56 are copied.
                                if ((getDataLength - (56 * responseCount)) > 56)
                                {
                                    Array.Copy(responseData, RESPONSE_COMMAND_SIZE, getData, (56 * responseCount), 56);
                                }
                                else
                                {
                                    Array.Copy(responseData, RESPONSE_COMMAND_SIZE, getData, (56 * responseCount), getDataLength - (56 * responseCount));//最終パケット
                                }
                                responseCount++;
                                break;

                            case TestResult.TEST_RESULT_FAIL:
                                return false;

                            case TestResult.TEST_RESULT_TIMEOUT:
                                return false;
                        }

                        Thread.Sleep(0);
                    }
                    while (ret != TestResult.TEST_RESULT_COMPLETE);
                    isOk = true;
                }
            }
            else
            {
                isOk = GetFeatureReport(cmd[0], ref getData, (uint)getDataLength);
            }
            return isOk;
        }
        /// <summary>
        /// テストコマンド送受信(コマンド+パラメータ)
        /// </summary>
        public TestResult SetGetTestCommand(TestDeviceId devicdId, TestActionId actionId,
                                            ref byte[] getData, short getDataLength, ulong timeoutMs)
        {
            TestResult retVal;

            // The lock is held for the whole exchange, so the command and all its result polls run
            // with no other test command in between.
            lock(m_testCmdLock)
            {
                byte[] sendData = new byte[DevInfo.FeatureReportByteLength];
                const int SEND_COMMAND_SIZE = 3;
                const int RESPONSE_COMMAND_SIZE = 4;
                byte responseCount = 0;

                sendData[0] = (byte)ReportId.SET_TEST_COMMAND; // ReportID (SetTestCommand)
                sendData[1] = (byte)devicdId; // テストID
                sendData[2] = (byte)actionId; // 番号

                // The command is 3 bytes: report ID, test device and action. Without a sent
                // command there is nothing to poll, so a send failure returns SET_FAIL at once.
                if (!SendFeatureReport(sendData, (uint)SEND_COMMAND_SIZE))
                {
                    return TestResult.TEST_RESULT_SET_FAIL;
                }

                do
                {
                    Array.Clear(sendData, 0, sendData.Length);
                    retVal = GetTestResult(devicdId, actionId, ref sendData, (uint)sendData.Length, timeoutMs);

                    switch (retVal)
                    {
                        // Intermediate chunks always copy 56 bytes, so getData must have room for
                        // every chunk the device sends, not only for getDataLength.
                        case TestResult.TEST_RESULT_COMPLETE_2:
                            Array.Copy(sendData, RESPONSE_COMMAND_SIZE, getData, (56 * responseCount++), 56);
                            break;

                        // The final chunk copies getDataLength minus the bytes already received. A
                        // 24-byte read that finishes in one reply copies reply bytes 4 to 27.
                        case TestResult.TEST_RESULT_COMPLETE:
                            Array.Copy(sendData, RESPONSE_COMMAND_SIZE, getData, (56 * responseCount), getDataLength - (56 * responseCount));
                            responseCount++;
                            break;

                        case TestResult.TEST_RESULT_FAIL:
                            return TestResult.TEST_RESULT_FAIL;

                        case TestResult.TEST_RESULT_TIMEOUT:
                            return TestResult.TEST_RESULT_TIMEOUT;
                    }
                    Thread.Sleep(0);
                }
                while (retVal != TestResult.TEST_RESULT_COMPLETE);
            }
            return retVal;
        }

        /// <summary>
        /// テストコマンド送受信(コマンド+パラメータ)
        /// </summary>
        public TestResult SetGetTestCommand(SafeFileHandle hHidDeviceObject, TestDeviceId devicdId, TestActionId actionId,
                                            ref byte[] getData, short getDataLength, ulong timeoutMs)
        {
            TestResult retVal;

            // Identical exchange on an explicit handle. The identity reads in SetDeviceInfo use
            // this form with the handle that is being set up.
            lock(m_testCmdLock)
            {
                byte[] sendData = new byte[DevInfo.FeatureReportByteLength];
                const int SEND_COMMAND_SIZE = 3;
                const int RESPONSE_COMMAND_SIZE = 4;
                byte responseCount = 0;

                sendData[0] = (byte)ReportId.SET_TEST_COMMAND; // ReportID (SetTestCommand)
                sendData[1] = (byte)devicdId; // テストID
                sendData[2] = (byte)actionId; // 番号

                if (!SendFeatureReport(hHidDeviceObject, sendData, (uint)SEND_COMMAND_SIZE))
                {
                    return TestResult.TEST_RESULT_SET_FAIL;
                }

                do
                {
                    Array.Clear(sendData, 0, sendData.Length);
                    retVal = GetTestResult(devicdId, actionId, hHidDeviceObject, ref sendData, (uint)sendData.Length, timeoutMs);

                    switch (retVal)
                    {
                        case TestResult.TEST_RESULT_COMPLETE_2:
                            Array.Copy(sendData, RESPONSE_COMMAND_SIZE, getData, (56 * responseCount++), 56);
                            break;

                        case TestResult.TEST_RESULT_COMPLETE:
                            Array.Copy(sendData, RESPONSE_COMMAND_SIZE, getData, (56 * responseCount), getDataLength - (56 * responseCount));
                            responseCount++;
                            break;

                        case TestResult.TEST_RESULT_FAIL:
                            return TestResult.TEST_RESULT_FAIL;

                        case TestResult.TEST_RESULT_TIMEOUT:
                            return TestResult.TEST_RESULT_TIMEOUT;
                    }
                    Thread.Sleep(0);
                }
                while (retVal != TestResult.TEST_RESULT_COMPLETE);
            }
            return retVal;
        }

        /// <summary>
        /// テストコマンド送受信(コマンド+パラメータ)
        /// </summary>
        public TestResult SetGetTestCommand(SafeFileHandle hHidDeviceObject, TestDeviceId devicdId,
                                            TestActionId actionId, byte[] param, byte paramLength,
                                            ref byte[] getData, short getDataLength, ulong timeoutMs, byte IgnoreLength = 0)
        {
            TestResult retVal;

            lock(m_testCmdLock)
            {
                byte[] sendData = new byte[DevInfo.FeatureReportByteLength];
                const int SEND_COMMAND_SIZE = 3;
                const int RESPONSE_COMMAND_SIZE = 4;
                byte responseCount = 0;

                sendData[0] = (byte)ReportId.SET_TEST_COMMAND; // ReportID (SetTestCommand)
                sendData[1] = (byte)devicdId; // テストID
                sendData[2] = (byte)actionId; // 番号
                // Parameter bytes follow the header, and the sent length grows by paramLength.
                if (paramLength > 0)
                {
                    Array.Copy(param, 0, sendData, SEND_COMMAND_SIZE, paramLength);
                }

                if (!SendFeatureReport(hHidDeviceObject, sendData, (uint)(SEND_COMMAND_SIZE + paramLength)))
                {
                    return TestResult.TEST_RESULT_SET_FAIL;
                }

                do
                {
                    Array.Clear(sendData, 0, sendData.Length);
                    retVal = GetTestResult(devicdId, actionId, hHidDeviceObject, ref sendData, (uint)sendData.Length, timeoutMs);

                    switch (retVal)
                    {
                        case TestResult.TEST_RESULT_COMPLETE_2:
                            // IgnoreLength skips that many bytes after the 4-byte header of each
                            // chunk, shrinking the usable chunk to 56 minus IgnoreLength. With
                            // IgnoreLength 2 and getDataLength 100, the first intermediate chunk
                            // copies 54 bytes to offset 0 and the final chunk copies the remaining
                            // 46 to offset 54.
                            Array.Copy(sendData, (RESPONSE_COMMAND_SIZE + IgnoreLength), getData, ((56 - IgnoreLength) * responseCount++), 56 - IgnoreLength);
                            break;

                        case TestResult.TEST_RESULT_COMPLETE:
                            // If the final chunk arrives while more than one chunk's worth is
                            // still expected, only one chunk is copied and the rest of getData
                            // stays as it was.
                            if ((getDataLength - ((56 - IgnoreLength) * responseCount)) > (56 - IgnoreLength))
                            {
                                Array.Copy(sendData, (RESPONSE_COMMAND_SIZE + IgnoreLength), getData, ((56 - IgnoreLength) * responseCount++), 56 - IgnoreLength);
                            }
                            else
                            {
                                Array.Copy(sendData, (RESPONSE_COMMAND_SIZE + IgnoreLength), getData, ((56 - IgnoreLength) * responseCount), getDataLength - ((56 - IgnoreLength) * responseCount));
                                responseCount++;
                            }
                            break;

                        case TestResult.TEST_RESULT_FAIL:
                            return TestResult.TEST_RESULT_FAIL;

                        case TestResult.TEST_RESULT_TIMEOUT:
                            return TestResult.TEST_RESULT_TIMEOUT;
                    }
                    Thread.Sleep(0);
                }
                while (retVal != TestResult.TEST_RESULT_COMPLETE);
            }
            return retVal;
        }

        public TestResult SetGetTestCommand_GetRetry(TestDeviceId devicdId, TestActionId actionId,
                                                     ref byte[] getData, short getDataLength, ulong timeoutMs, Int32 getTestResultRetryNum)
        {
            // Passes null parameters with length 0, which the callee handles by never copying
            // them.
            return SetGetTestCommand_GetRetry(devicdId, actionId, null, 0, ref getData, getDataLength, timeoutMs, getTestResultRetryNum);
        }


        /// <summary>
        /// テストコマンド送受信(コマンド+パラメータ)
        /// </summary>
        public TestResult SetGetTestCommand(TestDeviceId devicdId, TestActionId actionId, byte[] param, byte paramLength,
                                            ref byte[] getData, short getDataLength, ulong timeoutMs, byte IgnoreLength = 0)
        {
            // Uses the feature handle; the explicit-handle overload does the work.
            return SetGetTestCommand(m_hHidDeviceObject, devicdId, actionId, param, paramLength, ref getData, getDataLength, timeoutMs, IgnoreLength);
        }

        /// <summary>
        /// テストコマンド送受信
        /// </summary>
        public TestResult SetGetTestCommand_GetRetry(TestDeviceId devicdId, TestActionId actionId, byte[] param, byte paramLength,
                                                     ref byte[] getData, short getDataLength, ulong timeoutMs, Int32 getTestResultRetryNum, byte IgnoreLength = 0)
        {
            // A retry count of 0 falls back to one plain exchange. The parameter overload is
            // chosen only when there are parameters to send.
            if (getTestResultRetryNum == 0)
            {
                if (paramLength > 0)
                {
                    return SetGetTestCommand(devicdId, actionId, param, paramLength,
                                                                 ref getData, getDataLength, timeoutMs, IgnoreLength);
                }
                else
                {
                    return SetGetTestCommand(devicdId, actionId, ref getData, getDataLength, timeoutMs);
                }
            }
            else
            {
                TestResult retVal;

                // With retries, the command is sent once and results are polled repeatedly.
                // COMPLETE and TIMEOUT each count as a try, and FAIL returns at once. The loop
                // ends when getData[0] is 0x01 after COMPLETE, or when the tries reach
                // getTestResultRetryNum.
                lock (m_testCmdLock)
                {
                    byte[] sendData = new byte[DevInfo.FeatureReportByteLength];
                    const int SEND_COMMAND_SIZE = 3;
                    const int RESPONSE_COMMAND_SIZE = 4;
                    byte responseCount = 0;

                    sendData[0] = (byte)ReportId.SET_TEST_COMMAND; // ReportID (SetTestCommand)
                    sendData[1] = (byte)devicdId; // テストID
                    sendData[2] = (byte)actionId; // 番号
                    if (paramLength > 0)
                    {
                        Array.Copy(param, 0, sendData, SEND_COMMAND_SIZE, paramLength);
                    }

                    if (!SendFeatureReport(sendData, (uint)(SEND_COMMAND_SIZE + paramLength)))
                    {
                        return TestResult.TEST_RESULT_SET_FAIL;
                    }

                    Int32 index = 0;// リトライ回数
                    do
                    {
                        Array.Clear(sendData, 0, sendData.Length);
                        retVal = GetTestResult(devicdId, actionId, ref sendData, (uint)sendData.Length, timeoutMs);

                        switch (retVal)
                        {
                            case TestResult.TEST_RESULT_COMPLETE_2:
                                Array.Copy(sendData, (RESPONSE_COMMAND_SIZE + IgnoreLength), getData, ((56 - IgnoreLength) * responseCount++), 56 - IgnoreLength);
                                break;

                            case TestResult.TEST_RESULT_COMPLETE:
                                if ((getDataLength - ((56 - IgnoreLength) * responseCount)) > (56 - IgnoreLength))
                                {
                                    Array.Copy(sendData, (RESPONSE_COMMAND_SIZE + IgnoreLength), getData, ((56 - IgnoreLength) * responseCount), 56 - IgnoreLength);
                                }
                                else
                                {
                                    Array.Copy(sendData, (RESPONSE_COMMAND_SIZE + IgnoreLength), getData, ((56 - IgnoreLength) * responseCount), getDataLength - ((56 - IgnoreLength) * responseCount));
                                }
                                // Resetting responseCount makes each completed reply overwrite
                                // getData from the start, so only the latest reply's data remains.
                                responseCount = 0;
                                index++;
                                break;

                            case TestResult.TEST_RESULT_FAIL:
                                return TestResult.TEST_RESULT_FAIL;

                            case TestResult.TEST_RESULT_TIMEOUT:
                                index++;
                                break;
                        }

                        // WRITE_FACTORY_DATA accepts its first COMPLETE whatever the status byte,
                        // skipping the error and 0x01 checks below.
                        if ((actionId == TestActionId.WRITE_FACTORY_DATA) && (retVal == TestResult.TEST_RESULT_COMPLETE))
                        {
                            break;
                        }

                        // GetTestResultの内部で十分なタイムアウト処理をしているので、
                        // SW処理的には、FAILだった場合に抜ける処理のみでよい
                        if ((retVal == TestResult.TEST_RESULT_COMPLETE) && ((getData[0] & 0x80) != 0))
                        {
                            // A status byte with bit 0x80 set, any value from 0x80 to 0xFF, ends
                            // with FAIL even when tries remain.
                            return TestResult.TEST_RESULT_FAIL;
                        }

                        // Reaching the retry count exits with the last result. That may be
                        // TIMEOUT, or COMPLETE with a status other than 0x01.
                        if (index >= getTestResultRetryNum)
                        {
                            break;
                        }

                        // A completed reply that has not yet reached status 0x01 waits 10 ms
                        // before the next poll. After a timeout the next poll follows at once.
                        if ((retVal == TestResult.TEST_RESULT_COMPLETE) && (getData[0] != 0x01))
                        {
                            System.Threading.Thread.Sleep(10);
                        }
                        else
                        {
                            Thread.Sleep(0);
                        }
                    }
                    while ((retVal != TestResult.TEST_RESULT_COMPLETE) || (getData[0] != 0x01));
                }

                // COMPLETE alone does not show success here. Callers need getData[0] to tell a
                // 0x01 finish from a used-up retry count.
                return retVal;
            }
        }

        /// <summary>
        /// ログ出力
        /// </summary>
        public void WriteLineLog(string strLog)
        {
            // Locks on the writer itself, so the reader thread and other callers logging at the
            // same time each write whole lines. Write errors are swallowed, so logging failures
            // never interrupt report handling.
            if (m_logWriter == null) return;
            try
            {
                lock (m_logWriter)
                {
                    m_logWriter.WriteLine(strLog);
                }
            }
            catch
            {
                // do nothing
            }
        }

        /// <summary>
        /// ログ出力
        /// </summary>
        public void LogStart( bool isInputReportLog,
                              bool isOutputReportLog,
                              bool isSetFeatureReportLog,
                              bool isGetFeatureReportLog,
                              bool isInterval,
                              ushort interval )
        {
            // Closing an open writer first lets LogStart be called again to switch to a new file
            // with new settings.
            if (m_logWriter != null)
            {
                m_logWriter.Close();
                m_logWriter.Dispose();
                m_logWriter = null;
            }

            if (!Directory.Exists(LOG_DIR_PATH))
            {
                Directory.CreateDirectory(LOG_DIR_PATH);
            }

            // Row numbers and the interval reference restart with each new file.
            m_reportCount = 0;
            m_startCnt = 0;
            m_isInputReportLog = isInputReportLog;
            m_isOutputReportLog = isOutputReportLog;
            m_isSetFeatureReportLog = isSetFeatureReportLog;
            m_isGetFeatureReportLog = isGetFeatureReportLog;
            m_isInterval = isInterval;
            m_interval = interval;

            string s = "Bond";
            // The file name is a fixed prefix, the GetPcbaIdString result and a yyyyMMdd_HHmmss
            // timestamp. The PCBA-ID should already be read for the name to identify the device.
            // Two starts within the same second produce the same name, and the new StreamWriter
            // overwrites that file.
            string path = string.Format(@"{0}{1}_{2}{3:_yyyyMMdd_HHmmss_}Log.csv", LOG_DIR_PATH, s, GetPcbaIdString(), DateTime.Now);
            m_logWriter = new StreamWriter(path);

            string title = "Kind,Date,Time,Time Counter [us],Report Count";

            // The header names 64 byte columns, 0x00(0) to 0x3F(63), after the fixed columns. Rows
            // with longer reports carry more fields than the header names.
            for (int i = 0; i < 64; i++)
            {
                title += string.Format(",0x{0:X2}({1})", i, i);
            }
            WriteLineLog(title);
        }

        /// <summary>
        /// ログ出力終了
        /// </summary>
        public void LogStop()
        {
            try
            {
                // Does nothing when no log is open, and close errors are ignored. After a normal
                // close the field is null, so WriteLineLog returns without writing.
                if (m_logWriter != null)
                {
                    m_logWriter.Close();
                    m_logWriter.Dispose();
                    m_logWriter = null;
                }
            }
            catch
            {
                // do nothing
            }
        }
    }
}
