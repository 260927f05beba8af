using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LanteVo.Common;
using static LanteVo.Common.JigJsonPlc;
using static LanteVo.Common.JigSound;

namespace LanteVo.Command.Plc
{
	/// <summary>
	/// Shared base for PLC signal access. Each signal name maps to a device, a base address and a
	/// bit, and the per-station address is derived from the jig number.
	/// </summary>
	internal abstract class RoboBase : PlcBase
	{
		#region Constant variable

		public const int SerialDataAreaSize = 10;
		public const int SerialDataReadSize = 9;
		public const int SerialDataLen = 17;
		public const int SirasSerialDataLen = 11;

		/// <summary>
		/// Address stride between stations. Station n uses base + (n - 1) * 4, so with JigNumber 3,
		/// SW 0x0101 becomes SW 0x0109.
		/// </summary>
		private const int AddressOs = 4;
		/// <summary>
		/// Default timeout passed to LoopCheckBitData by Wait and WaitOffset.
		/// </summary>
		private const int ReadTimeout = 15000;

		#endregion

		#region Structure

		/// <summary>
		/// One PLC signal definition. Bit 0-15 selects a single bit in the word at Address. 0xFFFF
		/// marks a whole-word entry, and writes then go through WriteWordData instead of a bit
		/// write.
		/// </summary>
		public struct RoboPlcData
		{
			#region Private variable

			public string Device;
			public int Address;
			public int Bit;
			/// <summary>
			/// Read only by Wait and Write, which add the AddressOs station stride only when this
			/// is true. ReadOffset, ReadBitOffset, WriteOffset and WriteArrayOffset take the offset
			/// from their argument and ignore this flag.
			/// </summary>
			public bool Offset;

			#endregion

			#region Constructor

			public RoboPlcData(string device, int address, int bit, bool offset)
			{
				Device = device;
				Address = address;
				Bit = bit;
				Offset = offset;
			}

			#endregion
		}

		#endregion

		#region Enum

		/// <summary>
		/// Members are used only through ToString() as keys of roboPlcDic. Keep every value
		/// distinct: if two members share a value, ToString() may return the other name and the
		/// lookup fails.
		/// </summary>
		public enum ControlName
		{
			// Checker
			Standby,
			Chk,
			Ack,
			Pass,
			Fail,
			RestartForUpdate,
			Retry,
			SetIn,
			SetOut,
			Status,
			UsbA3n1In,
			UsbA3n1Out,
			PowerSwOn,
			PowerSwOff,
			LanIn,
			LanOut,
			AcIn,
			AcOut,
			UsbA3n1Check,
			PowerCheck,
			LanCheck,
			AcCheck,
			DiscInSens,
			EmergencyStop,
			InspectionForceTerminate,
			PcConfirmRequest,

			// PLC trigger
			BunchinGo,
			BunchinBack,
			BunchinCheck,
			SerialRequest,
			Disc3In,
			Disc1In,
			/// <summary>
			/// The explicit 32 continues the implicit count (Disc1In is 31), so the members after
			/// it run on from 33.
			/// </summary>
			Disc2In = 32,
			Disc3Check,
			Disc1Check,
			Disc2Check,
			DiscOut,
			CableIn,
			UsbTypecIn,
			UsbTypecOut,
			UsbA2In,
			UsbA2Out,
			UsbA3n2In,
			UsbA3n2Out,
			HdmiIn,
			HdmiOut,
			BeepGo,
			BeepBack,
			FanGo,
			FanBack,
			UsbTypecCheck,
			UsbA2Check,
			UsbA3n2Check,
			HdmiCheck,
			BeepCheck,
			FanCheck,
			AutoCableInOut,

			// NoisePlay
			NoisePlayReady,
			NoisePlayFin,
			NoisePlayError,
			NoisePass,
			NoiseFail,
			NoiseRetry,
			NoisePlayReq,
			TrayIdReady,
			NoisePlayPcConfirmRequest,

			// IP system
			Ip1Trigger,
			Ip2Trigger,
			Ip3Trigger,
			IpFinish,
			Ip1Ok,
			Ip2Ok,
			Ip3Ok,
			Ip1Ng,
			Ip2Ng,
			Ip3Ng,
			IpConfirm,
			IpNgCode,
			GetProductSerial,
			SetProductSerial,
			IpTestkitRequest,
			IpTestkit,
			IpConsole,

			// Retry command
			RetryBunchin,
			RetryFan,
			RetryHdmi,
			RetryAc,
			RetryLan,
			RetryPower,
			RetryUsbA3n1,
			RetryUsbA3n2,
			RetryUsbA2,
			RetryUsbTypeC,
			RetryBeep,
			RetryInspection,

			// Opr started confirmation
			TpBusy,
			Restart,
			IpBusy,
			TrayIdForNoisePlay,

			// Operator confirm PLC data

			// Input State
			LanInSens,

			// Output State
			LanOutSens,

			// Input State
			AcInSens,

			// Output State
			AcOutSens,

			// Input State
			BunchinGoSens,

			// Output State
			BunchinBackSens,

			// Input State
			PowerSwOnSens,

			// Output State
			PowerSwOffSens,

			// Input State
			HdmiInSens,

			// Output State
			HdmiOutSens,

			// Input State
			BeepGoSens,

			// Output State
			BeepBackSens,

			// Input State
			FanGoSens,

			// Output State
			FanBackSens,

			// Input State
			UsbTypecInSens,

			// Output State
			UsbTypecOutSens,

			// Input State
			UsbA2InSens,

			// Output State
			UsbA2OutSens,

			// Input State
			UsbA3n1InSens,

			// Output State
			UsbA3n1OutSens,

			// Input State
			UsbA3n2InSens,

			// Output State
			UsbA3n2OutSens,
			DiscDetectSens,
			Disc1DetectSens,
			Disc2DetectSens,
			Disc3DetectSens,

			// Error code read
			TrayId,
			TrayIdForTestkitIP,
			ErrorULDR,
			ErrorTA_CV,
			ErrorTA,
			ErrorDI,
			ErrorPanel,

			// Maintenance counter read
			MaintenanceULDR,
			MaintenanceM2,

			// Laser serial system
			StandbyLaser,
			ChkLaser,
			AckLaser,
			PassLaser,
			FailLaser,
			StatusLaser,
			SetSerial,
			SetInLaser,
			SetOutLaser,
			LaserSerialOk,
			LaserSerialNg,

			SetProductSerialForDevkit,
			GetProductSerialForDevkit,

			//Sub-UV MAPPS PLC Data
			UvMappsStatus,
			UvInDataReadDone,
			UvOutDataReadDone,
			UvOutDataRegistDone,
			UvRadiationTotalTimeWriteDone,
			UvPlcStatus,
			UvInDataWriteDone,
			UvOutDataWriteDone,
			UvKibanOrHs,
			UvSetExist,
			UvRadiationTime,
			UvKibanId,
			UvHsId,
			UvInTime,
			UvOutTime,
			UvRadiationTotalTime,

			// IP testkit system
			Standby4IpTestkit = 0x1000,
			Chk4IpTestkit,
			Ack4IpTestkit,
			Pass4IpTestkit,
			Fail4IpTestkit,
			Restart4IpTestkit,
			Retry4IpTestkit,
			SetIn4IpTestkit,
			SetOut4IpTestkit,
			Status4IpTestkit,
			PcConfirmRequest4IpTestkit = 0x1019
		}

		#endregion

		#region Constructor

		public RoboBase(PlcCommand plc) : base(plc)
		{
		}

		#endregion

		#region Inherited method

		#endregion

		#region Private method

		/// <summary>
		/// Keys are enum names. A duplicate key throws ArgumentException when RoboBase is
		/// constructed, so every name may appear only once. Different names can share one address
		/// and bit, as Status4IpTestkit and StatusLaser both do on W 0x0200. D device addresses are
		/// written in decimal and are logged in hex: D 3307 logs as "D0CEB".
		/// </summary>
		private readonly Dictionary<string, RoboPlcData> roboPlcDic = new Dictionary<string, RoboPlcData>
		{
			///<summary>PLCステータスレジスタID（デバイス : SW,アドレス : 0x0100 ）</summary>
			{ ControlName.Status.ToString(), new RoboPlcData("SW", 0x0100, 0xFFFF, true) },
			///<summary>ST/P制御信号 : ステータスクリア（デバイス : SW,アドレス : 0x0100 [b0]）</summary>
			{ ControlName.Standby.ToString(), new RoboPlcData("SW", 0x0100, 0, true) },
			///<summary>ST/P制御信号 : 信号系チェック（デバイス : SW,アドレス : 0x0100 [b1]）</summary>
			{ ControlName.Chk.ToString(), new RoboPlcData("SW", 0x0100, 1, true) },
			///<summary>ST/P制御信号 : 信号系チェック完了（デバイス : SW,アドレス : 0x0100 [b2]）</summary>
			{ ControlName.Ack.ToString(), new RoboPlcData("SW", 0x0100, 2, true) },
			///<summary>ST/P制御信号 : 機種検査結果PASS（デバイス : SW,アドレス : 0x0100 [b3]）</summary>
			{ ControlName.Pass.ToString(), new RoboPlcData("SW", 0x0100, 3, true) },
			///<summary>ST/P制御信号 : 機種検査結果FAIL（デバイス : SW,アドレス : 0x0100 [b4]）</summary>
			{ ControlName.Fail.ToString(), new RoboPlcData("SW", 0x0100, 4, true) },
			///<summary>ST/P制御信号 : プログラム更新で再起動した（デバイス : SW,アドレス : 0x0100 [b5]）</summary>
			{ ControlName.RestartForUpdate.ToString(), new RoboPlcData("SW", 0x0100, 5, true) },
			///<summary>ST/P制御信号 : リトライ（デバイス : SW,アドレス : 0x0100 [b6]）</summary>
			{ ControlName.Retry.ToString(), new RoboPlcData("SW", 0x0100, 6, true) },
			///<summary>IP1トリガ信号（デバイス : SW,アドレス : 0x0100 [b7]）</summary>
			{ ControlName.Ip1Trigger.ToString(), new RoboPlcData("SW", 0x0100, 7, true) },
			///<summary>IP2トリガ信号（デバイス : SW,アドレス : 0x0100 [b8]）</summary>
			{ ControlName.Ip2Trigger.ToString(), new RoboPlcData("SW", 0x0100, 8, true) },
			///<summary>IP3トリガ信号 : リトライ（デバイス : SW,アドレス : 0x0100 [b9]）</summary>
			{ ControlName.Ip3Trigger.ToString(), new RoboPlcData("SW", 0x0100, 9, true) },
			///<summary>シリアル読込要求（デバイス : SW,アドレス : 0x0100 [b10]）</summary>
			{ ControlName.SerialRequest.ToString(), new RoboPlcData("SW", 0x0100, 10, true) },
			///<summary>PC Confirm Request FMURC9-3(デバイス : SW,アドレス : 0x0100 [b14]）</summary>
			{ ControlName.PcConfirmRequest.ToString(), new RoboPlcData("SW", 0x0100, 14, true) },

			///<summary>USB-TypeC INセンサー信号 : Data（デバイス : SW,アドレス : 0x0101 [b0]）</summary>
			{ ControlName.UsbTypecIn.ToString(), new RoboPlcData("SW", 0x0101, 0, true) },
			///<summary>USB-A2 INセンサー信号 : Data（デバイス : SW,アドレス : 0x0101 [b1]）</summary>
			{ ControlName.UsbA2In.ToString(), new RoboPlcData("SW", 0x0101, 1, true) },
			///<summary>USB-A3ｎ1 INセンサー信号 : Data（デバイス : SW,アドレス : 0x0101 [b2]）</summary>
			{ ControlName.UsbA3n1In.ToString(), new RoboPlcData("SW", 0x0101, 2, true) },
			///<summary>USB-A3ｎ2 INセンサー信号 : Data（デバイス : SW,アドレス : 0x0101 [b3]）</summary>
			{ ControlName.UsbA3n2In.ToString(), new RoboPlcData("SW", 0x0101, 3, true) },
			///<summary>電源SW INセンサー信号 : Data（デバイス : SW,アドレス : 0x0101 [b4]）</summary>
			{ ControlName.PowerSwOn.ToString(), new RoboPlcData("SW", 0x0101, 4, true) },
			///<summary>DISC3 INセンサー信号 : Data（デバイス : SW,アドレス : 0x0101 [b6]）</summary>
			{ ControlName.Disc3In.ToString(), new RoboPlcData("SW", 0x0101, 6, true) },
			///<summary>LAN INセンサー信号 : Data（デバイス : SW,アドレス : 0x0101 [b8]）</summary>
			{ ControlName.LanIn.ToString(), new RoboPlcData("SW", 0x0101, 8, true) },
			///<summary>AC INセンサー信号 : Data（デバイス : SW,アドレス : 0x0101 [b9]）</summary>
			{ ControlName.AcIn.ToString(), new RoboPlcData("SW", 0x0101, 9, true) },
			///<summary>HDMI INセンサー信号 : Data（デバイス : SW,アドレス : 0x0101 [b10]）</summary>
			{ ControlName.HdmiIn.ToString(), new RoboPlcData("SW", 0x0101, 10, true) },
			///<summary>BEEP GOセンサー信号 : Data（デバイス : SW,アドレス : 0x0101 [b11]）</summary>
			{ ControlName.BeepGo.ToString(), new RoboPlcData("SW", 0x0101, 11, true) },
			///<summary>FAN GOセンサー信号 : Data（デバイス : SW,アドレス : 0x0101 [b12]）</summary>
			{ ControlName.FanGo.ToString(), new RoboPlcData("SW", 0x0101, 12, true) },
			///<summary>BUNCHIN GOセンサー信号 : Data（デバイス : SW,アドレス : 0x0101 [b13]）</summary>
			{ ControlName.BunchinGo.ToString(), new RoboPlcData("SW", 0x0101, 13, true) },
			///<summary>DISC1 INセンサー信号 : Data（デバイス : SW,アドレス : 0x0101 [b14]）</summary>
			{ ControlName.Disc1In.ToString(), new RoboPlcData("SW", 0x0101, 14, true) },
			///<summary>DISC2 INセンサー信号 : Data（デバイス : SW,アドレス : 0x0101 [b15]）</summary>
			{ ControlName.Disc2In.ToString(), new RoboPlcData("SW", 0x0101, 15, true) },

			///<summary>USB-TypeC OUTセンサー信号 : Data（デバイス : SW,アドレス : 0x0102 [b0]）</summary>
			{ ControlName.UsbTypecOut.ToString(), new RoboPlcData("SW", 0x0102, 0, true) },
			///<summary>USB-A2 OUTセンサー信号 : Data（デバイス : SW,アドレス : 0x0102 [b1]）</summary>
			{ ControlName.UsbA2Out.ToString(), new RoboPlcData("SW", 0x0102, 1, true) },
			///<summary>USB-A3ｎ1 OUTセンサー信号 : Data（デバイス : SW,アドレス : 0x0102 [b2]）</summary>
			{ ControlName.UsbA3n1Out.ToString(), new RoboPlcData("SW", 0x0102, 2, true) },
			///<summary>USB-A3ｎ2 OUTセンサー信号 : Data（デバイス : SW,アドレス : 0x0102 [b3]）</summary>
			{ ControlName.UsbA3n2Out.ToString(), new RoboPlcData("SW", 0x0102, 3, true) },
			///<summary>電源SW OUTセンサー信号 : Data（デバイス : SW,アドレス : 0x0102 [b4]）</summary>
			{ ControlName.PowerSwOff.ToString(), new RoboPlcData("SW", 0x0102, 4, true) },
			///<summary>LAN OUTセンサー信号 : Data（デバイス : SW,アドレス : 0x0102 [b8]）</summary>
			{ ControlName.LanOut.ToString(), new RoboPlcData("SW", 0x0102, 8, true) },
			///<summary>AC OUTセンサー信号 : Data（デバイス : SW,アドレス : 0x0102 [b9]）</summary>
			{ ControlName.AcOut.ToString(), new RoboPlcData("SW", 0x0102, 9, true) },
			///<summary>HDMI OUTセンサー信号 : Data（デバイス : SW,アドレス : 0x0102 [b10]）</summary>
			{ ControlName.HdmiOut.ToString(), new RoboPlcData("SW", 0x0102, 10, true) },
			///<summary>BEEP BACKセンサー信号 : Data（デバイス : SW,アドレス : 0x0102 [b11]）</summary>
			{ ControlName.BeepBack.ToString(), new RoboPlcData("SW", 0x0102, 11, true) },
			///<summary>FAN BACKセンサー信号 : Data（デバイス : SW,アドレス : 0x0102 [b12]）</summary>
			{ ControlName.FanBack.ToString(), new RoboPlcData("SW", 0x0102, 12, true) },
			///<summary>BUNCHIN BACKセンサー信号 : Data（デバイス : SW,アドレス : 0x0102 [b13]）</summary>
			{ ControlName.BunchinBack.ToString(), new RoboPlcData("SW", 0x0102, 13, true) },
			///<summary>DISC3 OUTセンサー信号 : Data（デバイス : SW,アドレス : 0x0102 [b14]）</summary>
			{ ControlName.DiscOut.ToString(), new RoboPlcData("SW", 0x0102, 14, true) },

			///<summary>USB-C挿入時のみTRUE : Check（デバイス : SW,アドレス : 0x0103 [b0]）</summary>
			{ ControlName.UsbTypecCheck.ToString(), new RoboPlcData("SW", 0x0103, 0, true) },
			///<summary>USB-A2挿入時のみTRUE : Check（デバイス : SW,アドレス : 0x0103 [b1]）</summary>
			{ ControlName.UsbA2Check.ToString(), new RoboPlcData("SW", 0x0103, 1, true) },
			///<summary>USB-A3n1挿入時のみTRUE : Check（デバイス : SW,アドレス : 0x0103 [b2]）</summary>
			{ ControlName.UsbA3n1Check.ToString(), new RoboPlcData("SW", 0x0103, 2, true) },
			///<summary>USB-A3n2挿入時のみTRUE : Check（デバイス : SW,アドレス : 0x0103 [b3]）</summary>
			{ ControlName.UsbA3n2Check.ToString(), new RoboPlcData("SW", 0x0103, 3, true) },
			///<summary>電源SW挿入時のみTRUE : Check（デバイス : SW,アドレス : 0x0103 [b4]）</summary>
			{ ControlName.PowerCheck.ToString(), new RoboPlcData("SW", 0x0103, 4, true) },
			///<summary>DISC3配置時のみTRUE : Check（デバイス : SW,アドレス : 0x0103 [b6]）</summary>
			{ ControlName.Disc3Check.ToString(), new RoboPlcData("SW", 0x0103, 6, true) },
			///<summary>IP系チェック完了（デバイス : SW,アドレス : 0x0103 [b7]）</summary>
			{ ControlName.IpConfirm.ToString(), new RoboPlcData("SW", 0x0103, 7, true) },
			///<summary>LAN挿入時のみTRUE : Check（デバイス : SW,アドレス : 0x0103 [b8]）</summary>
			{ ControlName.LanCheck.ToString(), new RoboPlcData("SW", 0x0103, 8, true) },
			///<summary>AC挿入時のみTRUE : Check（デバイス : SW,アドレス : 0x0103 [b9]）</summary>
			{ ControlName.AcCheck.ToString(), new RoboPlcData("SW", 0x0103, 9, true) },
			///<summary>HDMI挿入時のみTRUE : Check（デバイス : SW,アドレス : 0x0103 [b10]）</summary>
			{ ControlName.HdmiCheck.ToString(), new RoboPlcData("SW", 0x0103, 10, true) },
			///<summary>BEEP接続中のみTRUE : Check（デバイス : SW,アドレス : 0x0103 [b11]）</summary>
			{ ControlName.BeepCheck.ToString(), new RoboPlcData("SW", 0x0103, 11, true) },
			///<summary>FAN挿入時のみTRUE : Check（デバイス : SW,アドレス : 0x0103 [b12]）</summary>
			{ ControlName.FanCheck.ToString(), new RoboPlcData("SW", 0x0103, 12, true) },
			///<summary>BUNCHIN接続中のみTRUE : Check（デバイス : SW,アドレス : 0x0103 [b13]）</summary>
			{ ControlName.BunchinCheck.ToString(), new RoboPlcData("SW", 0x0103, 13, true) },
			///<summary>DISCl配置時のみTRUE : Check（デバイス : SW,アドレス : 0x0103 [b14]）</summary>
			{ ControlName.Disc1Check.ToString(), new RoboPlcData("SW", 0x0103, 14, true) },
			///<summary>DISC2配置時のみTRUE : Check（デバイス : SW,アドレス : 0x0103 [b15]）</summary>
			{ ControlName.Disc2Check.ToString(), new RoboPlcData("SW", 0x0103, 15, true) },

			///<summary>Play準備中（デバイス : SW,アドレス : 0x0200 [b0]）</summary>
			{ ControlName.NoisePlayReady.ToString(), new RoboPlcData("SW", 0x0200, 0, false) },
			///<summary>Play完了（デバイス : SW,アドレス : 0x0200 [b1]）</summary>
			{ ControlName.NoisePlayFin.ToString(), new RoboPlcData("SW", 0x0200, 1, false) },
			///<summary>Play異常終了（デバイス : SW,アドレス : 0x0200 [b2]）</summary>
			{ ControlName.NoisePlayError.ToString(), new RoboPlcData("SW", 0x0200, 2, false) },
			///<summary>PC Confirm Request(デバイス : SW,アドレス : 0x0200 [b14]）</summary>
			{ ControlName.NoisePlayPcConfirmRequest.ToString(), new RoboPlcData("SW", 0x0200, 14, false) },
			///<summary>LotNo送信（デバイス : SW,アドレス : 0x0200）</summary>
			{ ControlName.SetProductSerial.ToString(), new RoboPlcData("SW", 0x0200, 0xFFFF, false) },

			///<summary>セット完了（デバイス : SW,アドレス : 0x0300 [b0]）</summary>
			{ ControlName.SetIn.ToString(), new RoboPlcData("SW", 0x0300, 0, true) },
			///<summary>セット戻し完了（デバイス : SW,アドレス : 0x0300 [b1]）</summary>
			{ ControlName.SetOut.ToString(), new RoboPlcData("SW", 0x0300, 1, true) },
			///<summary>緊急停止中TRUE（デバイス : SW,アドレス : 0x0300 [b2]）</summary>
			{ ControlName.EmergencyStop.ToString(), new RoboPlcData("SW", 0x0300, 2, true) },
			///<summary>検査強制終了中TRUE（デバイス : SW,アドレス : 0x0300 [b5]）</summary>
			{ ControlName.InspectionForceTerminate.ToString(), new RoboPlcData("SW", 0x0300, 5, true) },
			///<summary>自動C/T IN/OUT許可（デバイス : SW,アドレス : 0x0300 [b6]）</summary>
			{ ControlName.AutoCableInOut.ToString(), new RoboPlcData("SW", 0x0300, 6, true) },

			///<summary>IP1 OK信号（デバイス : SW,アドレス : 0x0300 [b7]）</summary>
			{ ControlName.Ip1Ok.ToString(), new RoboPlcData("SW", 0x0300, 7, true) },
			///<summary>IP2 OK信号（デバイス : SW,アドレス : 0x0300 [b8]）</summary>
			{ ControlName.Ip2Ok.ToString(), new RoboPlcData("SW", 0x0300, 8, true) },
			///<summary>IP3 OK信号（デバイス : SW,アドレス : 0x0300 [b9]）</summary>
			{ ControlName.Ip3Ok.ToString(), new RoboPlcData("SW", 0x0300, 9, true) },
			///<summary>IP1 Ng信号 : エラーコード送信（デバイス : SW,アドレス : 0x0300 [b10]）</summary>
			{ ControlName.Ip1Ng.ToString(), new RoboPlcData("SW", 0x0300, 10, true) },
			///<summary>IP2 Ng信号 : エラーコード送信（デバイス : SW,アドレス : 0x0300 [b11]）</summary>
			{ ControlName.Ip2Ng.ToString(), new RoboPlcData("SW", 0x0300, 11, true) },
			///<summary>IP3 Ng信号 : エラーコード送信（デバイス : SW,アドレス : 0x0300 [b12]）</summary>
			{ ControlName.Ip3Ng.ToString(), new RoboPlcData("SW", 0x0300, 12, true) },

			///<summary>動作中（デバイス : SW,アドレス : 0x0301 [b0]）</summary>
			{ ControlName.TpBusy.ToString(), new RoboPlcData("SW", 0x0301, 0, true) },
			///<summary>再起動要求（デバイス : SW,アドレス : 0x0301 [b1]）</summary>
			{ ControlName.Restart.ToString(), new RoboPlcData("SW", 0x0301, 1, true) },
			///<summary>USB-TypeC INセンサー信号 : Display（デバイス : SW,アドレス : 0x0301 [b3]）</summary>
			{ ControlName.UsbTypecInSens.ToString(), new RoboPlcData("SW", 0x0301, 3, true) },
			///<summary>USB-A2 INセンサー信号 : Display（デバイス : SW,アドレス : 0x0301 [b4]）</summary>
			{ ControlName.UsbA2InSens.ToString(), new RoboPlcData("SW", 0x0301, 4, true) },
			///<summary>USB-A3n1 INセンサー信号 : Display（デバイス : SW,アドレス : 0x0301 [b5]）</summary>
			{ ControlName.UsbA3n1InSens.ToString(), new RoboPlcData("SW", 0x0301, 5, true) },
			///<summary>USB-A3n2 INセンサー信号 : Display（デバイス : SW,アドレス : 0x0301 [b6]）</summary>
			{ ControlName.UsbA3n2InSens.ToString(), new RoboPlcData("SW", 0x0301, 6, true) },
			///<summary>電源SW INセンサー信号 : Display（デバイス : SW,アドレス : 0x0301 [b7]）</summary>
			{ ControlName.PowerSwOnSens.ToString(), new RoboPlcData("SW", 0x0301, 7, true) },
			///<summary>LAN INセンサー信号 : Display（デバイス : SW,アドレス : 0x0301 [b8]）</summary>
			{ ControlName.LanInSens.ToString(), new RoboPlcData("SW", 0x0301, 8, true) },
			///<summary>AC INセンサー信号 : Display（デバイス : SW,アドレス : 0x0301 [b9]）</summary>
			{ ControlName.AcInSens.ToString(), new RoboPlcData("SW", 0x0301, 9, true) },
			///<summary>HDMI INセンサー信号 : Display（デバイス : SW,アドレス : 0x0301 [b10]）</summary>
			{ ControlName.HdmiInSens.ToString(), new RoboPlcData("SW", 0x0301, 10, true) },
			///<summary>BEEP GOセンサー信号 : Display（デバイス : SW,アドレス : 0x0301 [b11]）</summary>
			{ ControlName.BeepGoSens.ToString(), new RoboPlcData("SW", 0x0301, 11, true) },
			///<summary>FAN GOセンサー信号 : Display（デバイス : SW,アドレス : 0x0301 [b12]）</summary>
			{ ControlName.FanGoSens.ToString(), new RoboPlcData("SW", 0x0301, 12, true) },
			///<summary>BUNCHIN GOセンサー信号 : Display（デバイス : SW,アドレス : 0x0301 [b13]）</summary>
			{ ControlName.BunchinGoSens.ToString(), new RoboPlcData("SW", 0x0301, 13, true) },
			///<summary>DISC1 INセンサー信号 : Display（デバイス : SW,アドレス : 0x0301 [b14]）</summary>
			{ ControlName.Disc1DetectSens.ToString(), new RoboPlcData("SW", 0x0301, 14, true) },
			///<summary>DISC2 INセンサー信号 : Display（デバイス : SW,アドレス : 0x0301 [b15]）</summary>
			{ ControlName.Disc2DetectSens.ToString(), new RoboPlcData("SW", 0x0301, 15, true) },

			///<summary>動作中（デバイス : SW,アドレス : 0x0302 [b0]）</summary>
			{ ControlName.IpBusy.ToString(), new RoboPlcData("SW", 0x0302, 0, true) },
			///<summary>ID装置セットが完了してCable Inできる状態（デバイス : SW,アドレス : 0x0302 [b1]）</summary>
			{ ControlName.IpFinish.ToString(), new RoboPlcData("SW", 0x0302, 1, true) },
			///<summary>Cable挿入完了で検出（デバイス : SW,アドレス : 0x0302 [b2]）</summary>
			{ ControlName.CableIn.ToString(), new RoboPlcData("SW", 0x0302, 2, true) },
			///<summary>USB-TypeC OUTセンサー信号 : Display（デバイス : SW,アドレス : 0x0302 [b3]）</summary>
			{ ControlName.UsbTypecOutSens.ToString(), new RoboPlcData("SW", 0x0302, 3, true) },
			///<summary>USB-A2 OUTセンサー信号 : Display（デバイス : SW,アドレス : 0x0302 [b4]）</summary>
			{ ControlName.UsbA2OutSens.ToString(), new RoboPlcData("SW", 0x0302, 4, true) },
			///<summary>USB-A3n1 OUTセンサー信号 : Display（デバイス : SW,アドレス : 0x0302 [b5]）</summary>
			{ ControlName.UsbA3n1OutSens.ToString(), new RoboPlcData("SW", 0x0302, 5, true) },
			///<summary>USB-A3n2 OUTセンサー信号 : Display（デバイス : SW,アドレス : 0x0302 [b6]）</summary>
			{ ControlName.UsbA3n2OutSens.ToString(), new RoboPlcData("SW", 0x0302, 6, true) },
			///<summary>電源SW OUTセンサー信号 : Display（デバイス : SW,アドレス : 0x0302 [b7]）</summary>
			{ ControlName.PowerSwOffSens.ToString(), new RoboPlcData("SW", 0x0302, 7, true) },
			///<summary>LAN OUTセンサー信号 : Display（デバイス : SW,アドレス : 0x0302 [b8]）</summary>
			{ ControlName.LanOutSens.ToString(), new RoboPlcData("SW", 0x0302, 8, true) },
			///<summary>AC OUTセンサー信号 : Display（デバイス : SW,アドレス : 0x0302 [b9]）</summary>
			{ ControlName.AcOutSens.ToString(), new RoboPlcData("SW", 0x0302, 9, true) },
			///<summary>HDMI OUTセンサー信号 : Display（デバイス : SW,アドレス : 0x0302 [b10]）</summary>
			{ ControlName.HdmiOutSens.ToString(), new RoboPlcData("SW", 0x0302, 10, true) },
			///<summary>BEEP BACKセンサー信号 : Display（デバイス : SW,アドレス : 0x0302 [b11]）</summary>
			{ ControlName.BeepBackSens.ToString(), new RoboPlcData("SW", 0x0302, 11, true) },
			///<summary>FAN BACKセンサー信号 : Display（デバイス : SW,アドレス : 0x0302 [b12]）</summary>
			{ ControlName.FanBackSens.ToString(), new RoboPlcData("SW", 0x0302, 12, true) },
			///<summary>BUNCHIN BACKセンサー信号 : Display（デバイス : SW,アドレス : 0x0302 [b13]）</summary>
			{ ControlName.BunchinBackSens.ToString(), new RoboPlcData("SW", 0x0302, 13, true) },
			///<summary>DISC3 OUTセンサー信号 : Display（デバイス : SW,アドレス : 0x0302 [b14]）</summary>
			{ ControlName.Disc3DetectSens.ToString(), new RoboPlcData("SW", 0x0302, 14, true) },
			///<summary>DISC3 OUTセンサー信号 : Display（デバイス : SW,アドレス : 0x0302 [b15]）</summary>
			{ ControlName.DiscDetectSens.ToString(), new RoboPlcData("SW", 0x0302, 15, true) },

			///<summary>リトライ要求（デバイス : SW,アドレス : 0x0290）</summary>
			{ ControlName.RetryBunchin.ToString(), new RoboPlcData("SW", 0x0290, 0xFFFF, false) },
			///<summary>リトライ要求（デバイス : SW,アドレス : 0x0291）</summary>
			{ ControlName.RetryFan.ToString(), new RoboPlcData("SW", 0x0291, 0xFFFF, false) },
			///<summary>リトライ要求（デバイス : SW,アドレス : 0x0292）</summary>
			{ ControlName.RetryHdmi.ToString(), new RoboPlcData("SW", 0x0292, 0xFFFF, false) },
			///<summary>リトライ要求（デバイス : SW,アドレス : 0x0293）</summary>
			{ ControlName.RetryAc.ToString(), new RoboPlcData("SW", 0x0293, 0xFFFF, false) },
			///<summary>リトライ要求（デバイス : SW,アドレス : 0x0294）</summary>
			{ ControlName.RetryLan.ToString(), new RoboPlcData("SW", 0x0294, 0xFFFF, false) },
			///<summary>リトライ要求（デバイス : SW,アドレス : 0x0295）</summary>
			{ ControlName.RetryPower.ToString(), new RoboPlcData("SW", 0x0295, 0xFFFF, false) },
			///<summary>リトライ要求（デバイス : SW,アドレス : 0x0296）</summary>
			{ ControlName.RetryUsbA3n1.ToString(), new RoboPlcData("SW", 0x0296, 0xFFFF, false) },
			///<summary>リトライ要求（デバイス : SW,アドレス : 0x0297）</summary>
			{ ControlName.RetryUsbA3n2.ToString(), new RoboPlcData("SW", 0x0297, 0xFFFF, false) },
			///<summary>リトライ要求（デバイス : SW,アドレス : 0x0298）</summary>
			{ ControlName.RetryUsbA2.ToString(), new RoboPlcData("SW", 0x0298, 0xFFFF, false) },
			///<summary>リトライ要求（デバイス : SW,アドレス : 0x0299）</summary>
			{ ControlName.RetryUsbTypeC.ToString(), new RoboPlcData("SW", 0x0299, 0xFFFF, false) },
			///<summary>リトライ要求（デバイス : SW,アドレス : 0x029A）</summary>
			{ ControlName.RetryBeep.ToString(), new RoboPlcData("SW", 0x029A, 0xFFFF, false) },
			///<summary>リトライ要求（デバイス : SW,アドレス : 0x029F）</summary>
			{ ControlName.RetryInspection.ToString(), new RoboPlcData("SW", 0x029F, 0xFFFF, false) },

			///<summary>シリアル番号設定（デバイス : SW,アドレス : 0x0400）</summary>
			{ ControlName.TrayIdForNoisePlay.ToString(), new RoboPlcData("SW", 0x400, 0xFFFF, false) },
			///<summary>シリアル番号設定（デバイス : SW,アドレス : 0x0400）</summary>
			{ ControlName.GetProductSerial.ToString(), new RoboPlcData("SW", 0x400, 0xFFFF, false) },

			///<summary>シリアル番号設定（デバイス : W,アドレス : 0x0400）</summary>
			{ ControlName.TrayIdForTestkitIP.ToString(), new RoboPlcData("W", 0x400, 0xFFFF, false) },
			///<summary>Tray ID Read送信完了（デバイス : SW,アドレス : 0x0402 [b0]）</summary>
			{ ControlName.TrayIdReady.ToString(), new RoboPlcData("SW", 0x0402, 0, false) },
			///<summary>NoisePlay Request（デバイス : SW,アドレス : 0x0402 [b1]）</summary>
			{ ControlName.NoisePlayReq.ToString(), new RoboPlcData("SW", 0x0402, 1, false) },
			///<summary>NoisePlay Retry（デバイス : SW,アドレス : 0x0402 [b2]）</summary>
			{ ControlName.NoiseRetry.ToString(), new RoboPlcData("SW", 0x0402, 2, false) },
			///<summary>NoisePlay結果（PASS）（デバイス : SW,アドレス : 0x0402 [b8]）</summary>
			{ ControlName.NoisePass.ToString(), new RoboPlcData("SW", 0x0402, 8, false) },
			///<summary>NoisePlay結果（NG）（デバイス : SW,アドレス : 0x0402 [b9]）</summary>
			{ ControlName.NoiseFail.ToString(), new RoboPlcData("SW", 0x0402, 9, false) },

			///<summary>IP系エラーコード（正解シリアル番号（W1254））（デバイス : SW,アドレス : 0x0420 [b5-b0]）</summary>
			{ ControlName.IpNgCode.ToString(), new RoboPlcData("SW", 0x0420, 0xFFFF, true) },

			///<summary>シリアル番号読込(デバイス : SW,アドレス : 0x0500)</summary>
			{ ControlName.TrayId.ToString(), new RoboPlcData("SW", 0x0500, 0xFFFF, true) },

			//雑音検査
			///<summary>PLCステータスレジスタID（デバイス : W,アドレス : 0x0200, 書込み : W,アドレス : 0x0200 [b0-b4]）</summary>
			{ ControlName.Status4IpTestkit.ToString(), new RoboPlcData("W", 0x0200, 0xFFFF, false) },
			///<summary>ST/P制御信号 : ステータスクリア（デバイス : WD,アドレス : 0x0200 [b0]）</summary>
			{ ControlName.Standby4IpTestkit.ToString(), new RoboPlcData("W", 0x0200, 0, false) },
			///<summary>ST/P制御信号 : 信号系チェック（デバイス : WD,アドレス : 0x0200 [b1]）</summary>
			{ ControlName.Chk4IpTestkit.ToString(), new RoboPlcData("W", 0x0200, 1, false) },
			///<summary>ST/P制御信号 : 信号系チェック（デバイス : WD,アドレス : 0x0200 [b2]）</summary>
			{ ControlName.Ack4IpTestkit.ToString(), new RoboPlcData("W", 0x0200, 2, false) },
			///<summary>ST/P制御信号 : 機種検査結果PASS（デバイス : WD,アドレス : 0x0200 [b3]）</summary>
			{ ControlName.Pass4IpTestkit.ToString(), new RoboPlcData("W", 0x0200, 3, false) },
			///<summary>ST/P制御信号 : 機種検査結果FAIL（デバイス : WD,アドレス : 0x0200 [b4]）</summary>
			{ ControlName.Fail4IpTestkit.ToString(), new RoboPlcData("W", 0x0200, 4, false) },
			///<summary>ST/P制御信号 : プログラム更新で再起動した（デバイス : WD,アドレス : 0x0200 [b5]）</summary>
			{ ControlName.Restart4IpTestkit.ToString(), new RoboPlcData("W", 0x0200, 5, false) },
			///<summary>ST/P制御信号 : リトライ（デバイス : WD,アドレス : 0x0200 [b6]）</summary>
			{ ControlName.Retry4IpTestkit.ToString(), new RoboPlcData("W", 0x0200, 6, false) },
			///<summary>IP用TestKitトリガ（デバイス : W,アドレス : 0x0200 [b12]）</summary>
			{ ControlName.IpTestkitRequest.ToString(), new RoboPlcData("W", 0x0200, 12, false) },
			///<summary>PC Confirm Request(デバイス : W,アドレス : 0x0200 [b14]）</summary>
			{ ControlName.PcConfirmRequest4IpTestkit.ToString(), new RoboPlcData("W", 0x0200, 14, false) },
			///<summary>セット完了（デバイス : W,アドレス : 0x0300 [b0]）</summary>
			{ ControlName.SetIn4IpTestkit.ToString(), new RoboPlcData("W", 0x0300, 0, false) },
			///<summary>セット戻し完了（デバイス : W,アドレス : 0x0300 [b1]）</summary>
			{ ControlName.SetOut4IpTestkit.ToString(), new RoboPlcData("W", 0x0300, 1, false) },
			///<summary>強制再起動（コンソール）要求（デバイス : W,アドレス : 0x0300 [b3]）</summary>
			{ ControlName.IpConsole.ToString(), new RoboPlcData("W", 0x0300, 3, false) },
			///<summary>強制再起動（TestKit）要求（デバイス : W,アドレス : 0x0300 [b4]）</summary>
			{ ControlName.IpTestkit.ToString(), new RoboPlcData("W", 0x0300, 4, false) },

			//レーザーシリアル
			///<summary>PLCステータスレジスタID（デバイス : W,アドレス : 0x200, 書込み : W,アドレス : 0x200 [b0-b4]）</summary>
			{ ControlName.StatusLaser.ToString(), new RoboPlcData("W", 0x0200, 0xFFFF, false) },
			///<summary>ST/P制御信号 : ステータスクリア（デバイス : W,アドレス : 0x200 [b0]）</summary>
			{ ControlName.StandbyLaser.ToString(), new RoboPlcData("W", 0x0200, 0, false) },
			///<summary>ST/P制御信号 : 信号系チェック（デバイス : W,アドレス : 0x200 [b1]）</summary>
			{ ControlName.ChkLaser.ToString(), new RoboPlcData("W", 0x0200, 1, false) },
			///<summary>ST/P制御信号 : 信号系チェック（デバイス : W,アドレス : 0x200 [b2]）</summary>
			{ ControlName.AckLaser.ToString(), new RoboPlcData("W", 0x0200, 2, false) },
			///<summary>ST/P制御信号 : 機種検査結果PASS（デバイス : W,アドレス : 0x200 [b3]）</summary>
			{ ControlName.PassLaser.ToString(), new RoboPlcData("W", 0x0200, 3, false) },
			///<summary>ST/P制御信号 : 機種検査結果FAIL（デバイス : W,アドレス : 0x200 [b4]）</summary>
			{ ControlName.FailLaser.ToString(), new RoboPlcData("W", 0x0200, 4, false) },
			///<summary>レーザーシリアル式スタート（デバイス : W,アドレス : 0x0200 [b7]）</summary>
			{ ControlName.SetSerial.ToString(), new RoboPlcData("W", 0x0200, 7, false) },
			//レーザーシリアル(External Preset Module)
			///<summary>セット完了（デバイス : W,アドレス : 0x0300 [b0]）</summary>
			{ ControlName.SetInLaser.ToString(), new RoboPlcData("W", 0x0300, 0, false) },
			///<summary>セット戻し完了（デバイス : W,アドレス : 0x0300 [b1]）</summary>
			{ ControlName.SetOutLaser.ToString(), new RoboPlcData("W", 0x0300, 1, false) },
			///<summary>レーシリアル設定（合格済み）（デバイス : W,アドレス : 0x0300 [b3]）</summary>
			{ ControlName.LaserSerialOk.ToString(), new RoboPlcData("W", 0x0300, 3, false) },
			///<summary>レーシリアル設定（不合格判定したもの）（デバイス : W,アドレス : 0x0300 [b4]）</summary>
			{ ControlName.LaserSerialNg.ToString(), new RoboPlcData("W", 0x0300, 4, false) },
			///<summary>レーザーシリアル送信（デバイス : W,アドレス : 0x0400）</summary>
			{ ControlName.SetProductSerialForDevkit.ToString(), new RoboPlcData("W", 0x0400, 0xFFFF, false) },
			///<summary>レーザーシリアル読込（デバイス : W,アドレス : 0x0500）</summary>
			{ ControlName.GetProductSerialForDevkit.ToString(), new RoboPlcData("W", 0x0500, 0xFFFF, false) },
			//ULDR_PLC異常
			///<summary>ULDR_PLC異常　ET枝番（デバイス : D,アドレス: 3307）</summary>
			{ ControlName.ErrorULDR.ToString(), new RoboPlcData("D", 3307, 0xFFFF, false) },
			//TA_CV_PLC異常
			///<summary>TA_CV _PLC異常　ET枝番（デバイス : D,アドレス: 4107）</summary>
			{ ControlName.ErrorTA_CV.ToString(), new RoboPlcData("D", 4107, 0xFFFF, false) },
			//TA_PLC異常
			///<summary>TA_PLC異常　ET枝番（デバイス : D,アドレス: 3407）</summary>
			{ ControlName.ErrorTA.ToString(), new RoboPlcData("D", 3407, 0xFFFF, false) },
			//DI_PLC異常
			///<summary>DI_PLC異常　ET枝番（デバイス : D,アドレス: 4257）</summary>
			{ ControlName.ErrorDI.ToString(), new RoboPlcData("D", 4257, 0xFFFF, false) },
			//Panel_PLC異常
			///<summary>Panel_PLC異常　ET枝番（デバイス : D,アドレス: 3907）</summary>
			{ ControlName.ErrorPanel.ToString(), new RoboPlcData("D", 3907, 0xFFFF, false) },

			//Retry Counter read
			///<summary>Maintance counter read ULDR（デバイス : D,アドレス: 3350）</summary>
			{ ControlName.MaintenanceULDR.ToString(), new RoboPlcData("D", 3350, 0xFFFF, false) },
			///<summary>Maintance counter read M2（デバイス : D,アドレス: 3330）</summary>
			{ ControlName.MaintenanceM2.ToString(), new RoboPlcData("D", 3330, 0xFFFF, false) },

			///<summary>Sub-UV MAPPS PLC Status 3001（デバイス : D,アドレス: 0x4650）</summary>
			{ ControlName.UvMappsStatus.ToString(), new RoboPlcData("D", 0x4650, 0xFFFF, false) },
			///<summary>Sub-UV MAPPS PLC Status bit : In-Line Sorter Data Read Done (デバイス : D,アドレス 0x4650 [b0]）(signal output area) </summary>
			{ ControlName.UvInDataReadDone.ToString(), new RoboPlcData("D", 0x4650, 00, false) },
			///<summary>Sub-UV MAPPS PLC Status bit : Out-Line Sorter Data Read Done (デバイス : D,アドレス 0x4650 [b1]）(signal output area) </summary>
			{ ControlName.UvOutDataReadDone.ToString(), new RoboPlcData("D", 0x4650, 01, false) },
			///<summary>Sub-UV MAPPS PLC Status bit : Out-Line Sorter Regist Data Read Done (デバイス : D,アドレス 0x4650 [b2]）(signal output area) </summary>
			{ ControlName.UvOutDataRegistDone.ToString(), new RoboPlcData("D", 0x4650, 02, false) },
			///<summary>Sub-UV MAPPS PLC Status bit : Radiation total energy write done (デバイス : D,アドレス 0x4650 [b3]）(signal output area) </summary>
			{ ControlName.UvRadiationTotalTimeWriteDone.ToString(), new RoboPlcData("D", 0x4650, 03, false) },
			///<summary>Sub-UV PLC Status 3002（デバイス : D,アドレス: 0x4651）</summary>
			{ ControlName.UvPlcStatus.ToString(), new RoboPlcData("D", 0x4651, 0xFFFF, false) },
			///<summary>Sub-UV MAPPS PLC Status bit : In-Line Sorter Data Write Done (デバイス : D,アドレス 0x4651 [b0]）(signal input area)</summary>
			{ ControlName.UvInDataWriteDone.ToString(), new RoboPlcData("D", 0x4651, 00, false) },
			///<summary>Sub-UV MAPPS PLC Status bit : Out-Line Sorter Data Write Done (デバイス : D,アドレス 0x4651 [b1]）(signal input area)</summary>
			{ ControlName.UvOutDataWriteDone.ToString(), new RoboPlcData("D", 0x4651, 01, false) },
			///<summary>Sub-UV MAPPS PLC Status bit : Uv Unit type (車両用or電装） (デバイス : D,アドレス 0x4651 [b2]）(signal input area)</summary>
			{ ControlName.UvKibanOrHs.ToString(), new RoboPlcData("D", 0x4651, 02, false) },
			///<summary>Sub-UV MAPPS PLC Status bit : Uv Set Exist(セットの有無国斑） (デバイス : D,アドレス 0x4651 [b3]）(signal input area)</summary>
			{ ControlName.UvSetExist.ToString(), new RoboPlcData("D", 0x4651, 03, false) },

			///<summary>Sub-UV Radiation Time (デバイス : D,アドレス 0x4655（ワード単位）(signal input area)</summary>
			{ ControlName.UvRadiationTime.ToString(), new RoboPlcData("D", 0x4655, 0xFFFF, false) },
			///<summary>Sub-UV id bit (Board ID) (デバイス : D,アドレス 0x465a（ワード単位）(signal input area)</summary>
			{ ControlName.UvKibanId.ToString(), new RoboPlcData("D", 0x465A, 0xFFFF, false) },
			///<summary>Sub-UV id bit (HS board ID) (デバイス : D,アドレス 0x4664（ワード単位）(signal input area)</summary>
			{ ControlName.UvHsId.ToString(), new RoboPlcData("D", 0x4664, 0xFFFF, false) },
			///<summary>Sub-UV TimeStamp bit (in) (デバイス : D,アドレス 0x466e（ワード単位）(signal input area)</summary>
			{ ControlName.UvInTime.ToString(), new RoboPlcData("D", 0x466E, 0xFFFF, false) },
			///<summary>Sub-UV time stamp bit (out) (デバイス : D,アドレス 0x4678（ワード単位）(signal input area)</summary>
			{ ControlName.UvOutTime.ToString(), new RoboPlcData("D", 0x4678, 0xFFFF, false) },
			///<summary>Sub-UV Radiation total time bit (デバイス : D,アドレス 0x4682（ワード単位）(signal input area)</summary>
			{ ControlName.UvRadiationTotalTime.ToString(), new RoboPlcData("D", 0x4682, 0xFFFF, false) },
		};

		#region Read

		/// <summary>
		/// Reads length words from the entry's base address with no station offset, even when the
		/// entry's Offset flag is true. The bit field is ignored.
		/// </summary>
		protected async Task<short[]> Read(string name, int length)
		{
			// Each public helper here rethrows JigCustomException as is and wraps any other
			// exception in one. Callers therefore only have to catch JigCustomException.
			try
			{
				var (device, address, _) = CreateReadData(name, 0);

				JigLogManager.Instance.SetInfoAsync($"Read \"{name}\" \"{device}{address:X4}\".");
				return await ReadWordData(device, address, length);
			}
			catch (JigCustomException)
			{
				throw;
			}
			catch (Exception e)
			{
				throw new JigCustomException(e);
			}
		}

		/// <summary>
		/// Word read at base + (line - 1) * offset. A jigNumberForOffset of 0 means the configured
		/// JigNumber is used as the line.
		/// </summary>
		protected async Task<short[]> ReadOffset(string name, int length, int offset = AddressOs, int jigNumberForOffset = 0)
		{
			try
			{
				var (device, address, _) = CreateReadData(name, offset, jigNumberForOffset);

				JigLogManager.Instance.SetInfoAsync($"Read \"{name}\" \"{device}{address:X4}\".");
				return await ReadWordData(device, address, length);
			}
			catch (JigCustomException)
			{
				throw;
			}
			catch (Exception e)
			{
				throw new JigCustomException(e);
			}
		}

		/// <summary>
		/// Reads the entry's bit at the base address with no station offset. Whole-word entries
		/// pass 0xFFFF as the bit to ReadWordDeviceBitData.
		/// </summary>
		protected async Task<bool> ReadBit(string name)
		{
			try
			{
				JigLogManager.Instance.SetInfoAsync($"Read \"{name}\".");

				var (device, address, bit) = CreateReadData(name, 0);

				return await ReadWordDeviceBitData(device, address, bit, true);
			}
			catch (JigCustomException)
			{
				throw;
			}
			catch (Exception e)
			{
				throw new JigCustomException(e);
			}
		}

		/// <summary>
		/// Same as ReadBit, but shifted by the station stride. writeLog also goes to
		/// ReadWordDeviceBitData, so passing false silences both log lines during tight polling.
		/// </summary>
		protected async Task<bool> ReadBitOffset(string name, bool writeLog = true, int offset = AddressOs, int jigNumberForOffset = 0)
		{
			try
			{
				var (device, address, bit) = CreateReadData(name, offset, jigNumberForOffset);
				if (writeLog) JigLogManager.Instance.SetInfoAsync($"Read \"{name}\" \"{device}{address:X4}\" [b{bit}].");

				return await ReadWordDeviceBitData(device, address, bit, writeLog);
			}
			catch (JigCustomException)
			{
				throw;
			}
			catch (Exception e)
			{
				throw new JigCustomException(e);
			}
		}

		#endregion

		#region Write

		#region Waiter

		/// <summary>
		/// Picks the station stride from the entry's Offset flag and then waits for the bit to
		/// reach data. An unknown name throws before the dictionary lookup.
		/// </summary>
		protected async Task Wait(string name, short data, uint timeout = ReadTimeout)
		{
			try
			{
				ThrowPlcUnknownException(name);
				if (roboPlcDic[name].Offset)
				{
					await WaitOffset(name, data, timeout, AddressOs);
					return;
				}

				await WaitOffset(name, data, timeout, 0);
			}
			catch (JigCustomException)
			{
				throw;
			}
			catch (Exception e)
			{
				throw new JigCustomException(e);
			}
		}

		/// <summary>
		/// Waits until the bit equals data != 0, so 1 and -1 both wait for true. A timeout of 0 is
		/// passed on as null, not as zero.
		/// </summary>
		protected async Task WaitOffset(string name, short data, uint timeout = ReadTimeout, int offset = AddressOs, int jigNumberForOffset = 0)
		{
			try
			{
				var (device, address, bit) = CreateReadData(name, offset, jigNumberForOffset);

				// Built but never passed on. Only LoopCheckBitData affects the wait.
				var format = new JigJsonPlc.ResponseData
				{
					Judge = data.ToString()
				};
				JigLogManager.Instance.SetInfoAsync($"Wait {name} {data.ToString()} \"{device}{address:X4}\" [b{bit}].");
				await LoopCheckBitData(device, address, bit, System.Convert.ToBoolean(data), timeout == 0 ? (uint?)null : timeout, 300);
			}
			catch (JigCustomException)
			{
				throw;
			}
			catch (Exception e)
			{
				throw new JigCustomException(e);
			}
		}

		#endregion

		/// <summary>
		/// Write counterpart of Wait. It applies AddressOs only when the entry's Offset flag is set
		/// and otherwise writes at the base address.
		/// </summary>
		protected async Task Write(string name, short data)
		{
			try
			{
				ThrowPlcUnknownException(name);

				if (roboPlcDic[name].Offset)
				{
					await WriteOffset(name, data, AddressOs);
					return;
				}

				await WriteOffset(name, data, 0);
			}
			catch (JigCustomException)
			{
				throw;
			}
			catch (Exception e)
			{
				throw new JigCustomException(e);
			}
		}

		/// <summary>
		/// Entries with a bit below 16 get a single bit write set to data &gt; 0. Whole-word
		/// entries (0xFFFF) get data written as one word.
		/// </summary>
		protected async Task WriteOffset(string name, short data, int offset = AddressOs, int jigNumberForOffset = 0)
		{
			try
			{
				ThrowPlcUnknownException(name);
				var plcData = roboPlcDic[name];

				var bitDispatch = plcData.Bit;
				// Here only a positive data sets the bit, so -1 clears it. This differs from
				// WaitOffset, where -1 counts as true.
				var (device, address, bit, flag) = CreateWriteData(name, offset, data, jigNumberForOffset);

				if (bitDispatch < 16)
				{
					JigLogManager.Instance.SetInfoAsync($"Write {name} \"{device}{address:X4}\" [b{plcData.Bit}] : {data.ToString()}");
					await WriteWordDeviceBitData(device, address, bit, flag);
				}
				else
				{
					JigLogManager.Instance.SetInfoAsync($"Write {name} \"{device}{address:X4}\"  : {data.ToString()}");
					await WriteWordData(device, address, new[] { data });
				}
			}
			catch (JigCustomException)
			{
				throw;
			}
			catch (Exception e)
			{
				throw new JigCustomException(e);
			}
		}

		/// <summary>
		/// Writes the whole array from the station address. The Offset flag and the entry's bit are
		/// both ignored.
		/// </summary>
		protected async Task WriteArrayOffset(string name, short[] data, int offset = AddressOs, int jigNumberForOffset = 0)
		{
			try
			{
				ThrowPlcUnknownException(name);
				var plcData = roboPlcDic[name];

				var line = jigNumberForOffset == 0
					? Convert.ToUInt16(JigFactoryIni.LineSettings.JigNumber)
					: jigNumberForOffset;

				// Line 1 uses the base address. A jig number of 0 would give a negative shift of
				// one stride.
				var address = plcData.Address + (line - 1) * offset;
				// The log shows each short as its BitConverter bytes, which are low byte first on
				// little-endian Windows.
				var tempData = data.Select(x => BitConverter.GetBytes(x).ToArray().ToByteString());
				JigLogManager.Instance.SetInfoAsync("Write " + name + " \"" + plcData.Device + address.ToString("X4") + "\" [" + string.Join(string.Empty, tempData) + "]");
				await WriteWordData(plcData.Device, address, data);
			}
			catch (JigCustomException)
			{
				throw;
			}
			catch (Exception e)
			{
				throw new JigCustomException(e);
			}
		}

		#endregion

		/// <summary>
		/// Clears this station's three words that follow its status word. For JigNumber 2 that is
		/// SW 0x0105-0x0107. The status word at SW 0x0100 + shift is left untouched.
		/// </summary>
		protected async Task ControlReset()
		{
			try
			{
				var address = (Convert.ToUInt16(JigFactoryIni.LineSettings.JigNumber) - 1) * AddressOs;
				// The end of the range is start + AddressOs - 2, which is the last of the
				// AddressOs - 1 words written.
				JigLogManager.Instance.SetInfoAsync($"PLC data reset : SW{0x0101 + address:X4}-SW{0x0101 + address + AddressOs - 2:X4}");
				// A new short[3] is all zeros, so every bit in those words is cleared.
				await WriteWordData("SW", 0x0101 + address, new short[AddressOs - 1]);
			}
			catch (JigCustomException)
			{
				throw;
			}
			catch (Exception e)
			{
				throw new JigCustomException(e);
			}
		}

		/// <summary>
		/// Handshake: raise confirm, wait for the PLC Restart bit, then drop confirm. Confirm must
		/// stay high until Restart is seen. If the wait throws, confirm is left at 1.
		/// </summary>
		protected async Task<bool> ConfirmProcess(string target, string confirm, string message = null)
		{
			try
			{
				var title = $@"Confirm request ""{target}"" to PLC.";
				var text = !string.IsNullOrEmpty(message) ? "\n" + message : string.Empty;
				JigLogManager.Instance.SetInfoAsync(title);

				JigForm.Instance.OpenAutoDialog($"{title}{text}", "", MessageBoxIcon.None, se: SE.ATTENTION_07);
				// The default AddressOs stride is applied to confirm whatever its Offset flag
				// says.
				await WriteOffset(confirm, 1);
				// A timeout of 0 becomes null, so no timeout value is given and this waits for
				// Restart without limit.
				await WaitOffset(ControlName.Restart.ToString(), 1, 0);
				await WriteOffset(confirm, 0);
				JigLogManager.Instance.SetInfoAsync("Detected PLC restart signal.");
				JigForm.Instance.CloseAutoDialog();
				return true;
			}
			catch (JigCustomException)
			{
				throw;
			}
			catch (Exception e)
			{
				throw new JigCustomException(e);
			}
			finally
			{
				// Closes the dialog on both paths, including when the wait or a write throws.
				JigForm.Instance.CloseAutoDialog();
			}
		}
		/// <summary>
		/// Same handshake as ConfirmProcess, but it also aborts when the PLC reports
		/// InspectionForceTerminate while Restart is awaited.
		/// </summary>
		protected async Task<bool> ConfirmProcessForceTerminate(string target, string confirm, string message = null)
		{
			try
			{
				var title = $@"Confirm request ""{target}"" to PLC.";
				var text = !string.IsNullOrEmpty(message) ? "\n" + message : string.Empty;
				JigLogManager.Instance.SetInfoAsync(title);

				JigForm.Instance.OpenAutoDialog($"{title}{text}", "", MessageBoxIcon.None, se: SE.ATTENTION_07);
				await WriteOffset(confirm, 1);

				var cancelTokenSource = new CancellationTokenSource();    //トークンソースの作成
				cancelTokenSource.Token.ThrowIfCancellationRequested();
				// Reads both bits on every pass. The force-terminate check comes first, so when
				// both are set in the same pass, termination wins over restart.
				var task = Task.Run(async () =>
				{
					while (true)
					{
						var restart = await ReadBitOffset(ControlName.Restart.ToString());
						var forceTeminate = await ReadBitOffset(ControlName.InspectionForceTerminate.ToString());
						if (forceTeminate)
						{
							JigForm.Instance.CloseAutoDialog();
							const string forceTerminateMessage = "Detected PLC force terminated signal.";
							JigLogManager.Instance.SetErrorAsync(forceTerminateMessage);
							// The outer catch wraps this in a JigCustomException. confirm is not
							// reset to 0 on this path.
							throw new OperationCanceledException(forceTerminateMessage);
						}
						if (restart)
						{
							break;
						}
						// The source is registered with JigTaskMonitor below, and cancelling it
						// there ends the loop at this check.
						cancelTokenSource.Token.ThrowIfCancellationRequested();
					}
				}, cancelTokenSource.Token);
				// Registered before awaiting, so the polling loop can be cancelled from outside
				// while this method waits.
				await JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource, GetType().FullName, nameof(ConfirmProcessForceTerminate), false);
				await task;

				// Runs only after Restart was seen. Clearing confirm here ends the handshake.
				await WriteOffset(confirm, 0);
				JigLogManager.Instance.SetInfoAsync("Detected PLC restart signal.");
				JigForm.Instance.CloseAutoDialog();
				return true;
			}
			catch (JigCustomException)
			{
				throw;
			}
			catch (Exception e)
			{
				throw new JigCustomException(e);
			}
			finally
			{
				JigForm.Instance.CloseAutoDialog();
			}
		}

		#endregion

		#region Private

		/// <summary>
		/// Resolves name to its device, its station-shifted address and its bit. Convert.ToUInt16
		/// throws when JigNumber is not a number in the 0-65535 range.
		/// </summary>
		private (string device, int address, int bit) CreateReadData(string name, int offset, int jigNumberForOffset = 0)
		{
			ThrowPlcUnknownException(name);
			var plcData = roboPlcDic[name];

			var line = jigNumberForOffset == 0
				? Convert.ToUInt16(JigFactoryIni.LineSettings.JigNumber)
				: jigNumberForOffset;

			// With JigNumber 3 and offset 4, base 0x0300 becomes 0x0308. An offset of 0 always
			// yields the base address.
			var address = plcData.Address + (line - 1) * offset;

			return (plcData.Device, address, plcData.Bit);
		}

		/// <summary>
		/// Same address rule as CreateReadData. It also turns data into the bit value, where only
		/// data &gt; 0 gives true.
		/// </summary>
		private (string device, int address, int bit, bool data) CreateWriteData(string name, int offset, short data, int jigNumberForOffset = 0)
		{
			ThrowPlcUnknownException(name);
			var plcData = roboPlcDic[name];

			var line = jigNumberForOffset == 0
				? Convert.ToUInt16(JigFactoryIni.LineSettings.JigNumber)
				: jigNumberForOffset;

			var address = plcData.Address + ((line - 1) * offset);

			var flag = data > 0;

			return (plcData.Device, address, plcData.Bit, flag);
		}

		/// <summary>
		/// Checked by every entry point so that an unknown name is logged and reported as
		/// ArgumentException rather than KeyNotFoundException. The ArgumentException then reaches
		/// callers wrapped in a JigCustomException.
		/// </summary>
		private void ThrowPlcUnknownException(string name)
		{
			if (!roboPlcDic.ContainsKey(name))
			{
				JigLogManager.Instance.SetErrorAsync("Unknown PLC data name : " + name);
				throw new ArgumentException("Unknown PLC data name : " + name);
			}
		}

		#endregion
	}
}
