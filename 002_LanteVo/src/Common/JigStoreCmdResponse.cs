/*
 * Keeps the results of jig command executions in process-wide static state, grouped by the device
 * or channel they came from into nested static classes whose members are mostly ResponseData<T>
 * wrappers exposing a single Data slot. Each nested class's static constructor creates its
 * wrappers on first access, so the properties exist from the start while their Data stays at the
 * type default unless an initializer supplies an empty collection. JigStoreCmdResponse.Reset fans
 * out to every group's Reset, which clears Data to default(T), installs fresh empty collections,
 * or swaps in new wrapper objects. Values written by one command stay readable by later steps
 * until the next Reset.
 */
using System;
using System.Collections.Generic;

namespace LanteVo.Common
{
	/// <summary>
	/// 各コマンドコントロールが発火したときのコマンド実行結果を保持しておくクラス。ComExecで初期化する。
	/// </summary>
	internal static class JigStoreCmdResponse
	{
		/// <summary>
		/// 現在のインスタンスの状態をリセットします。
		/// </summary>
		public static void Reset()
		{
			// Calls the group resets one by one; each group's Reset touches only its own members,
			// so their order has no effect on the final state. Referencing a group here runs its
			// static constructor first if it has not run yet, so on a fresh process the wrappers
			// exist before their Reset is called and every group ends in its post-Reset state
			// rather than its constructor state.
			Picsy.Reset();
			Emc.Reset();
			Barcode.Reset();
			MeasureWeight.Reset();
			// Syscon holds no members, so this call only runs its empty static constructor and
			// empty Reset.
			Syscon.Reset();
			Soc.Reset();
			Eap.Reset();
			Nvs.Reset();
			Diag.Reset();
			HdmiTester.Reset();
			// After this, Common.SymptomCodeDic holds its fixed code table; before the first
			// top-level Reset it is an empty dictionary, so lookups made earlier find nothing.
			Common.Reset();
			// Drive.Reset replaces several wrapper objects instead of clearing them, so references
			// to those wrappers captured before this call no longer match the properties
			// afterwards.
			Drive.Reset();
			KernelDiag.Reset();
			NetworkLoader.Reset();
			Error.Reset();
			// ProductionSystem.Reset clears only part of its members; StepNo and ProcessCode keep
			// their values across this call.
			ProductionSystem.Reset();
			// Plc.Reset gives its four register properties new wrapper objects holding empty
			// dictionaries.
			Plc.Reset();
		}

		/// <summary>
		/// Picsy通信結果を格納するResponsDataオブジェクトを保持しているクラス
		/// </summary>
		public static class Picsy
		{
			/// <summary>
			/// Runs once, before the first access to any Picsy member; every wrapper starts with
			/// Data null because each holds a string, a string array or a dictionary and none gets
			/// an initializer.
			/// </summary>
			static Picsy()
			{
				IndividualImageEval = new ResponseData<string>();
				IndividualImage = new ResponseData<string>();
				ManufacturingImage = new ResponseData<string>();
				KernelImage = new ResponseData<string>();
				Idps = new ResponseData<string>();
				ServerTime = new ResponseData<string>();
				EmcUartAuth = new ResponseData<string>();
				MModeAuth = new ResponseData<string>();
				MModeAuthDongle = new ResponseData<string>();
				EmcWriterFwAuth = new ResponseData<string>();
				KichoDiagAuth = new ResponseData<string>();
				SmcuData = new ResponseData<string>();
				SmcuMac = new ResponseData<string>();
				SochoDiagAuth = new ResponseData<string>();
				EapLoaderFwAuth = new ResponseData<string>();
				ReportKibanCommit = new ResponseData<string>();
				ReportCommit = new ResponseData<string>();
				RequestKibanReset = new ResponseData<string>();
				ReportCPBoxCommit = new ResponseData<string>();
				RequestCPBoxReset = new ResponseData<string>();
				RequestCPBoxActual = new ResponseData<string>();
				RequestReset = new ResponseData<string>();
				RequestCheckSMCUID = new ResponseData<string>();
				ProductCode = new ResponseData<string>();
				ProductCodeBranch = new ResponseData<string>();
				ImageData = new ResponseData<string>();
				AuthPairing = new ResponseData<string>();
				AuthDriveKey = new ResponseData<string>();
				AuthAvKey = new ResponseData<string>();
				AuthHostKey = new ResponseData<string>();
				AuthAvHostKey = new ResponseData<string>();
				HostRevocationListAacs = new ResponseData<string>();
				HostRevocationListAacs2 = new ResponseData<string>();
				// The only array-typed Picsy entry; Reset sets its Data back to null rather than
				// to an empty array.
				MacAddressList = new ResponseData<string[]>();
				UserId = new ResponseData<string>();
				Ticket = new ResponseData<string>();
				CertificatePath = new ResponseData<string>();
				// Data is null here and becomes an empty dictionary only after Picsy.Reset, so
				// readers that run before any Reset must allow for null.
				HardWareConfiguration = new ResponseData<Dictionary<string, string>>();
				RequestActual = new ResponseData<string>();
				RequestActualCS = new ResponseData<string>();
				RequestKibanActual = new ResponseData<string>();
				RequestSubKibanIDActual = new ResponseData<string>();
			}

			/// <summary>
			/// Setters are public, so a caller may replace a wrapper; assigning null would make the
			/// next Picsy.Reset throw NullReferenceException when it calls Reset on that property.
			/// </summary>
			public static ResponseData<String> IndividualImageEval { get; set; }
			public static ResponseData<String> IndividualImage { get; set; }
			public static ResponseData<String> ManufacturingImage { get; set; }
			public static ResponseData<String> KernelImage { get; set; }
			/// <summary>
			/// Separate from Diag.Idps; each group clears only its own copy.
			/// </summary>
			public static ResponseData<String> Idps { get; set; }
			public static ResponseData<String> ServerTime { get; set; }
			public static ResponseData<String> EmcUartAuth { get; set; }
			public static ResponseData<String> MModeAuth { get; set; }
			public static ResponseData<String> MModeAuthDongle { get; set; }
			public static ResponseData<String> EmcWriterFwAuth { get; set; }
			public static ResponseData<String> KichoDiagAuth { get; set; }
			public static ResponseData<String> SmcuData { get; set; }
			public static ResponseData<String> SmcuMac { get; set; }
			public static ResponseData<String> SochoDiagAuth { get; set; }
			public static ResponseData<String> EapLoaderFwAuth { get; set; }
			public static ResponseData<String> ReportKibanCommit { get; set; }
			public static ResponseData<String> ReportCommit { get; set; }
			public static ResponseData<String> RequestKibanReset { get; set; }
			public static ResponseData<String> ReportCPBoxCommit { get; set; }
			public static ResponseData<String> RequestCPBoxReset { get; set; }
			public static ResponseData<String> RequestCPBoxActual { get; set; }
			public static ResponseData<String> RequestReset { get; set; }
			public static ResponseData<String> RequestCheckSMCUID { get; set; }
			/// <summary>
			/// Separate from Barcode.ProductCode; Picsy.Reset clears only this one.
			/// </summary>
			public static ResponseData<String> ProductCode { get; set; }
			public static ResponseData<String> ProductCodeBranch { get; set; }
			public static ResponseData<String> ImageData { get; set; }
			public static ResponseData<String> AuthPairing { get; set; }
			public static ResponseData<String> AuthDriveKey { get; set; }
			public static ResponseData<String> AuthAvKey { get; set; }
			public static ResponseData<String> AuthHostKey { get; set; }
			public static ResponseData<String> AuthAvHostKey { get; set; }
			public static ResponseData<String> HostRevocationListAacs { get; set; }
			public static ResponseData<String> HostRevocationListAacs2 { get; set; }
			public static ResponseData<String[]> MacAddressList { get; set; }
			public static ResponseData<String> UserId { get; set; }
			public static ResponseData<String> Ticket { get; set; }
			public static ResponseData<String> CertificatePath { get; set; }
			/// <summary>
			/// After Reset this is an empty, not null, dictionary, so callers can add entries
			/// without a null check once a Reset has run.
			/// </summary>
			public static ResponseData<Dictionary<string, string>> HardWareConfiguration { get; set; }
			public static ResponseData<String> RequestActual { get; set; }
			public static ResponseData<String> RequestActualCS { get; set; }
			public static ResponseData<String> RequestKibanActual { get; set; }
			public static ResponseData<String> RequestSubKibanIDActual { get; set; }

			/// <summary>
			/// Sets every wrapper's Data to null while keeping the same wrapper objects, so
			/// references held elsewhere stay valid and see the cleared value.
			/// </summary>
			public static void Reset()
			{
				IndividualImageEval.Reset();
				IndividualImage.Reset();
				ManufacturingImage.Reset();
				KernelImage.Reset();
				Idps.Reset();
				ServerTime.Reset();
				EmcUartAuth.Reset();
				MModeAuth.Reset();
				MModeAuthDongle.Reset();
				EmcWriterFwAuth.Reset();
				KichoDiagAuth.Reset();
				SmcuData.Reset();
				SmcuMac.Reset();
				SochoDiagAuth.Reset();
				EapLoaderFwAuth.Reset();
				ReportKibanCommit.Reset();
				ReportCommit.Reset();
				RequestKibanReset.Reset();
				ReportCPBoxCommit.Reset();
				RequestCPBoxReset.Reset();
				RequestCPBoxActual.Reset();
				RequestReset.Reset();
				RequestCheckSMCUID.Reset();
				ProductCode.Reset();
				ProductCodeBranch.Reset();
				ImageData.Reset();
				AuthPairing.Reset();
				AuthDriveKey.Reset();
				AuthAvKey.Reset();
				AuthHostKey.Reset();
				AuthAvHostKey.Reset();
				HostRevocationListAacs.Reset();
				HostRevocationListAacs2.Reset();
				MacAddressList.Reset();
				UserId.Reset();
				Ticket.Reset();
				CertificatePath.Reset();
				HardWareConfiguration.Reset();
				// Reset alone would leave Data null; the fresh dictionary replaces it so later
				// writers can add keys directly, and entries from the previous run are not carried
				// into the new one.
				HardWareConfiguration.Data = new Dictionary<string, string>();
				RequestActual.Reset();
				RequestActualCS.Reset();
				RequestKibanActual.Reset();
				RequestSubKibanIDActual.Reset();
			}
		}

		/// <summary>
		/// Emc通信結果を格納するResponsDataオブジェクトを保持しているクラス
		/// </summary>
		public static class Emc
		{
			/// <summary>
			/// Creates the five string wrappers once on first use; their Data is null until a
			/// command stores a value.
			/// </summary>
			static Emc()
			{
				EmcUartChallenge = new ResponseData<String>();
				SmcuId = new ResponseData<String>();
				LanMac = new ResponseData<String>();
				DevLanMac = new ResponseData<String>();
				SsdDiagDoneState = new ResponseData<String>();
			}

			public static ResponseData<String> EmcUartChallenge { get; set; }
			public static ResponseData<String> SmcuId { get; set; }
			public static ResponseData<String> LanMac { get; set; }
			public static ResponseData<String> DevLanMac { get; set; }
			public static ResponseData<String> SsdDiagDoneState { get; set; }

			/// <summary>
			/// Clears all five entries to null, keeping the wrapper objects.
			/// </summary>
			public static void Reset()
			{
				EmcUartChallenge.Reset();
				SmcuId.Reset();
				LanMac.Reset();
				DevLanMac.Reset();
				SsdDiagDoneState.Reset();
			}
		}

		/// <summary>
		/// Barcode通信結果を格納するResponsDataオブジェクトを保持しているクラス
		/// </summary>
		public static class Barcode
		{
			/// <summary>
			/// Only SymptomCode is a value type here, so it starts at 0 while the string entries
			/// start at null.
			/// </summary>
			static Barcode()
			{
				KibanId = new ResponseData<string>();
				ProductSerial = new ResponseData<string>();
				ReferenceNumber = new ResponseData<string>();
				// A byte value, the same type as the values of Common.SymptomCodeDic, so its range
				// is 0 to 255.
				SymptomCode = new ResponseData<byte>();
				ProductCode = new ResponseData<string>();
				SerialNo = new ResponseData<string>();
				DiagAllRunArgs = new ResponseData<string>();
				EmcArgs = new ResponseData<string>();
				SocId = new ResponseData<string>();
				HeatSinkId = new ResponseData<string>();
				DriveKibanId = new ResponseData<string>();
				CpBoxSerial = new ResponseData<string>();
				OpData = new ResponseData<string>();
			}

			public static ResponseData<String> KibanId { get; set; }
			public static ResponseData<String> ProductSerial { get; set; }
			public static ResponseData<String> ReferenceNumber { get; set; }
			/// <summary>
			/// After Reset this reads 0, which a reader cannot tell apart from a stored 0.
			/// </summary>
			public static ResponseData<byte> SymptomCode { get; set; }
			public static ResponseData<String> ProductCode { get; set; }
			public static ResponseData<String> SerialNo { get; set; }
			public static ResponseData<String> DiagAllRunArgs { get; set; }
			public static ResponseData<String> EmcArgs { get; set; }
			public static ResponseData<String> DriveKibanId { get; set; }
			public static ResponseData<String> SocId { get; set; }
			public static ResponseData<String> HeatSinkId { get; set; }
			public static ResponseData<String> CpBoxSerial { get; set; }
			public static ResponseData<String> OpData { get; set; }

			/// <summary>
			/// Reset order differs from declaration order (SocId and HeatSinkId come before
			/// DriveKibanId); the entries are independent, so order does not matter, but a new
			/// entry needs a line both in the constructor and here to be created and cleared.
			/// </summary>
			public static void Reset()
			{
				KibanId.Reset();
				ProductSerial.Reset();
				ReferenceNumber.Reset();
				SymptomCode.Reset();
				ProductCode.Reset();
				SerialNo.Reset();
				DiagAllRunArgs.Reset();
				EmcArgs.Reset();
				SocId.Reset();
				HeatSinkId.Reset();
				DriveKibanId.Reset();
				CpBoxSerial.Reset();
				OpData.Reset();
			}
		}

		/// <summary>
		/// MeasureWeight通信結果を格納するResponsDataオブジェクトを保持しているクラス
		/// </summary>
		public static class MeasureWeight
		{
			/// <summary>
			/// Both weight readings are kept as strings; no parsing happens in this class.
			/// </summary>
			static MeasureWeight()
			{
				WeightHv60Kgv = new ResponseData<String>();
				WeightCg6000 = new ResponseData<String>();
			}
			
			/// <summary>
			/// Null after Reset; any numeric conversion is left to whoever reads Data.
			/// </summary>
			public static ResponseData<String> WeightHv60Kgv { get; set; }
			public static ResponseData<String> WeightCg6000 { get; set; }
			public static void Reset()
			{
				WeightHv60Kgv.Reset();
				WeightCg6000.Reset();
			}
		}

		/// <summary>
		/// Syscon通信結果を格納するResponsDataオブジェクトを保持しているクラス
		/// </summary>
		public static class Syscon
		{
			/// <summary>
			/// Declares no members, so the static constructor has nothing to create.
			/// </summary>
			static Syscon()
			{
			}
			
			/// <summary>
			/// Nothing to clear; the call from JigStoreCmdResponse.Reset has no effect.
			/// </summary>
			public static void Reset()
			{
			}
		}

		/// <summary>
		/// Soc通信結果を格納するResponsDataオブジェクトを保持しているクラス
		/// </summary>
		public static class Soc
		{
			/// <summary>
			/// NandInfo and NandFilePath start null, IsODP starts false.
			/// </summary>
			static Soc()
			{
				NandInfo = new ResponseData<String>();
				IsODP = new ResponseData<Boolean>();
				NandFilePath = new ResponseData<String>();
			}
			
			/// <summary>
			/// Nand情報メッセージ
			/// </summary>
			public static ResponseData<String> NandInfo { get; set; }
			/// <summary>
			/// A plain bool, so after Reset it reads false and a stored false looks the same as no
			/// value.
			/// </summary>
			public static ResponseData<Boolean> IsODP { get; set; }
			public static ResponseData<String> NandFilePath { get; set; }
			/// <summary>
			/// Clears the three entries in place without replacing the wrappers.
			/// </summary>
			public static void Reset()
			{
				NandInfo.Reset();
				IsODP.Reset();
				NandFilePath.Reset();
			}
		}

		/// <summary>
		/// Eap通信結果を格納するResponsDataオブジェクトを保持しているクラス
		/// </summary>
		public static class Eap
		{
			static Eap()
			{
				// Holds a raw byte array with Data null until a command stores one.
				ChallengeData = new ResponseData<byte[]>();
			}
			
			/// <summary>
			/// Reset drops the reference to null rather than zeroing the array, so a caller still
			/// holding the old array keeps its bytes.
			/// </summary>
			public static ResponseData<byte[]> ChallengeData { get; set; }
			public static void Reset()
			{
				ChallengeData.Reset();
			}
		}

		/// <summary>
		/// Nvs通信結果を格納するResponsDataオブジェクトを保持しているクラス
		/// </summary>
		public static class Nvs
		{
			/// <summary>
			/// Single string wrapper, null until a command stores a value.
			/// </summary>
			static Nvs()
			{
				KibanId = new ResponseData<string>();
			}
			
			/// <summary>
			/// Separate from Barcode.KibanId and Common.KibanId; Nvs.Reset clears only this one.
			/// </summary>
			public static ResponseData<string> KibanId { get; set; }
			public static void Reset()
			{
				KibanId.Reset();
			}
		}

		/// <summary>
		/// Diag通信結果を格納するResponsDataオブジェクトを保持しているクラス
		/// </summary>
		public static class Diag
		{
			/// <summary>
			/// Members carry explicit numbers so each stored value is fixed; ResponseData.Reset
			/// sets HwType to Unknown (0), not None (1).
			/// </summary>
			public enum HwTypeEnum
			{
				/// <summary>
				/// HW種別が不明
				/// </summary>
				Unknown = 0,

				/// <summary>
				/// (デフォルト)
				/// </summary>
				None = 1,

				/// <summary>
				/// WIDE、DIGITAL EDITION以外のPS5系カーネル(通常機種)
				/// </summary>
				PS5 = 2,

				/// <summary>
				/// DIGITAL EDITION用のPS5系カーネル
				/// </summary>
				PS5DE = 3,

				/// <summary>
				/// 開発品
				/// </summary>
				Devkit = 4,
			}

			/// <summary>
			/// Unknown is 0, so a reset ModelType reads Unknown until a command sets another value.
			/// </summary>
			public enum ModelTypeEnum
			{
				Unknown = 0,
				CEX = 1,
				Testkit = 2,
				Devkit = 3,
			};

			/// <summary>
			/// Runs once on first access to any Diag member; string, array and nullable entries
			/// start null, numeric ones 0, and the two enum entries Unknown.
			/// </summary>
			static Diag()
			{
				DiagVersion = new ResponseData<String>();
				Rtc = new ResponseData<String>();
				LanMacAddress = new ResponseData<String>();
				DevLanMacAddress = new ResponseData<String>();
				// WLanMacAddress and BdMacAddress are the array entries; their Data is null, not
				// empty, after Reset.
				WLanMacAddress = new ResponseData<String[]>();
				BdMacAddress = new ResponseData<String[]>();
				OpenPsid = new ResponseData<String>();
				Idps = new ResponseData<String>();
				SdkVersion = new ResponseData<String>();
				EmcVersion = new ResponseData<String>();
				SysconVersion = new ResponseData<String>();
				Kicho = new ResponseData<string>();
				ModelType = new ResponseData<ModelTypeEnum>();
				HwType = new ResponseData<HwTypeEnum>();
				OsBootMode = new ResponseData<string>();
				EtherLink = new ResponseData<String>();
				// The ATAPI allocation length, sense key, ASC and ASCQ are unsigned and start at
				// 0.
				DriveAtapiAllocationLength = new ResponseData<uint>();
				DriveAtapiTransferData = new ResponseData<byte[]>();
				DriveAtapiSenseKey = new ResponseData<uint>();
				DriveAtapiAsc = new ResponseData<uint>();
				DriveAtapiAscq = new ResponseData<uint>();
				GetInformationInAdvanceVersion = new ResponseData<uint>();
				ShutdownSystemVersion = new ResponseData<uint>();
				MountDriveVersion = new ResponseData<uint>();
				UnmountDriveVersion = new ResponseData<uint>();
				UpdateDriveFirmwareVersion = new ResponseData<uint>();
				TransportDriveAtapiCommandVerson = new ResponseData<uint>();
				GetInformationInAdvanceVersion = new ResponseData<uint>();
				GetHardwareCondtionCommandVersion = new ResponseData<uint>();
				GetDriveInformationVersion = new ResponseData<uint>();
				StartDriveAgingVersion = new ResponseData<uint>();
				DInfoCheckVersion = new ResponseData<uint>();
				StoreDriveTraceabilityDataVersion = new ResponseData<uint>();
				HdcpKsv = new ResponseData<String>();
				HostCkpIndex = new ResponseData<String>();
				DriveCkpIndex = new ResponseData<String>();
				// Nullable byte, so null after Reset marks no value received, unlike the plain
				// byte entries that reset to 0.
				DriveAtapiVepData = new ResponseData<byte?>();
				DriveChallengeData = new ResponseData<byte[]>();
				DriveBoardId = new ResponseData<String>();
				DriveAuthDriveKeyChallengeData = new ResponseData<byte[]>();
				DriveAuthAvKeyChallengeData = new ResponseData<byte[]>();
				DriveAuthHostKeyChallengeData = new ResponseData<byte[]>();
				DriveAuthAvHostKeyChallengeData = new ResponseData<byte[]>();
				DrivePairingKeyChallengeData = new ResponseData<byte[]>();
				HostRevocationListChallengeData = new ResponseData<byte[]>();
				DriveFwVersion = new ResponseData<String>();
				DriveGeneration = new ResponseData<String>();
				DriveOpId = new ResponseData<String>();
				DriveOpSerial = new ResponseData<String>();
				DriveSerial = new ResponseData<String>();
				// Plain int, so it starts at 0 and a stored 0 is indistinguishable from no value.
				ErrorCode = new ResponseData<int>();
				DriveFirmUpdateStatus = new ResponseData<String>();
				AverageAccessTimeA = new ResponseData<UInt32>();
				MaxAccessTimeA = new ResponseData<UInt32>();
				MinAccessTimeA = new ResponseData<UInt32>();
				AverageAccessTimeB = new ResponseData<UInt32>();
				MaxAccessTimeB = new ResponseData<UInt32>();
				MinAccessTimeB = new ResponseData<UInt32>();
				AverageAccessTime = new ResponseData<UInt32>();
				MaxAccessTime = new ResponseData<UInt32>();
				MinAccessTime = new ResponseData<UInt32>();
				NumberOfTrials = new ResponseData<UInt32>();
				LastAccessLba = new ResponseData<UInt32>();
				MaxSlowDownCount = new ResponseData<int>();
				IsRetried = new ResponseData<int>();
				SenseLogBeforeRetry = new ResponseData<byte[]>();
				SeekTimeLog = new ResponseData<byte[]>();
				OpTemperature = new ResponseData<String>();
				IopDvd = new ResponseData<string>();
				IopBd = new ResponseData<string>();
				IopBdex2 = new ResponseData<string>();
				DiopDvd = new ResponseData<string>();
				DiopBd = new ResponseData<string>();
				DiopBdex2 = new ResponseData<string>();
				VopDvd = new ResponseData<string>();
				VopBd = new ResponseData<string>();
				VopBdex2 = new ResponseData<string>();
				AuthType = new ResponseData<String>();
				PlugOrientation = new ResponseData<String>();
				FanControlMode = new ResponseData<String>();
				// Nullable, so null means not yet read and 0 is a real duty value.
				CurrentFanDuty = new ResponseData<uint?>();
				ProductSerial = new ResponseData<string>();
				BufCsDataForConsole = new ResponseData<string>();
				BufCsDataForMcb = new ResponseData<string>();
				ReferenceNumber = new ResponseData<string>();
				ReferenceNumberMcb = new ResponseData<string>();
				// CmtCount and SymptomCode are bytes and reset to 0.
				CmtCount = new ResponseData<byte>();
				SymptomCode = new ResponseData<byte>();
				SsdPercentageUsed = new ResponseData<string>();
				SsdAvailableSpare = new ResponseData<string>();
				AVHostKeyManagementIDCS = new ResponseData<string>();
				DriveAVKeyManagementIDCS = new ResponseData<string>();
			}
			
			public static ResponseData<String> DiagVersion { get; set; }
			public static ResponseData<String> Rtc { get; set; }
			public static ResponseData<String> LanMacAddress { get; set; }
			public static ResponseData<String> DevLanMacAddress { get; set; }
			public static ResponseData<String[]> WLanMacAddress { get; set; }
			public static ResponseData<String[]> BdMacAddress { get; set; }
			public static ResponseData<String> OpenPsid { get; set; }
			public static ResponseData<String> Idps { get; set; }
			public static ResponseData<String> SdkVersion { get; set; }
			public static ResponseData<String> EmcVersion { get; set; }
			public static ResponseData<String> SysconVersion { get; set; }
			public static ResponseData<string> Kicho { get; set; }
			/// <summary>
			/// Reset gives ModelTypeEnum.Unknown.
			/// </summary>
			public static ResponseData<ModelTypeEnum> ModelType { get; set; }
			/// <summary>
			/// Reset gives HwTypeEnum.Unknown, the 0 member.
			/// </summary>
			public static ResponseData<HwTypeEnum> HwType { get; set; }
			public static ResponseData<String> OsBootMode { get; set; }
			public static ResponseData<string> EtherLink { get; set; }
			public static ResponseData<uint> DriveAtapiAllocationLength { get; set; }
			public static ResponseData<byte[]> DriveAtapiTransferData { get; set; }
			public static ResponseData<UInt32> DriveAtapiSenseKey { get; set; }
			public static ResponseData<UInt32> DriveAtapiAsc { get; set; }
			public static ResponseData<UInt32> DriveAtapiAscq { get; set; }
			public static ResponseData<uint> GetInformationInAdvanceVersion { get; set; }
			public static ResponseData<uint> ShutdownSystemVersion { get; set; }
			public static ResponseData<uint> MountDriveVersion { get; set; }
			public static ResponseData<uint> UnmountDriveVersion { get; set; }
			public static ResponseData<uint> UpdateDriveFirmwareVersion { get; set; }
			public static ResponseData<uint> TransportDriveAtapiCommandVerson { get; set; }
			public static ResponseData<uint> GetHardwareCondtionCommandVersion { get; set; }
			public static ResponseData<uint> GetDriveInformationVersion { get; set; }
			public static ResponseData<uint> StartDriveAgingVersion { get; set; }
			public static ResponseData<uint> DInfoCheckVersion { get; set; }
			public static ResponseData<uint> StoreDriveTraceabilityDataVersion { get; set; }
			public static ResponseData<String> HdcpKsv { get; set; }
			public static ResponseData<String> HostCkpIndex { get; set; }
			public static ResponseData<String> DriveCkpIndex { get; set; }
			/// <summary>
			/// Byte? and byte? are the same type; Reset sets it to null.
			/// </summary>
			public static ResponseData<Byte?> DriveAtapiVepData { get; set; }
			public static ResponseData<byte[]> DriveChallengeData { get; set; }
			public static ResponseData<String> DriveBoardId { get; set; }
			public static ResponseData<byte[]> DriveAuthDriveKeyChallengeData { get; set; }
			public static ResponseData<byte[]> DriveAuthAvKeyChallengeData { get; set; }
			public static ResponseData<byte[]> DriveAuthHostKeyChallengeData { get; set; }
			public static ResponseData<byte[]> DriveAuthAvHostKeyChallengeData { get; set; }
			public static ResponseData<byte[]> DrivePairingKeyChallengeData { get; set; }
			public static ResponseData<byte[]> HostRevocationListChallengeData { get; set; }
			public static ResponseData<String> DriveFwVersion { get; set; }
			public static ResponseData<String> DriveGeneration { get; set; }
			public static ResponseData<String> DriveOpId { get; set; }
			public static ResponseData<String> DriveOpSerial { get; set; }
			public static ResponseData<string> DriveSerial { get; set; }
			/// <summary>
			/// Reads 0 after Reset.
			/// </summary>
			public static ResponseData<Int32> ErrorCode { get; set; }
			public static ResponseData<String> DriveFirmUpdateStatus { get; set; }
			public static ResponseData<uint> AverageAccessTimeA { get; set; }
			public static ResponseData<uint> MaxAccessTimeA { get; set; }
			public static ResponseData<uint> MinAccessTimeA { get; set; }
			public static ResponseData<uint> AverageAccessTimeB { get; set; }
			public static ResponseData<uint> MaxAccessTimeB { get; set; }
			public static ResponseData<uint> MinAccessTimeB { get; set; }
			public static ResponseData<uint> AverageAccessTime { get; set; }
			public static ResponseData<uint> MaxAccessTime { get; set; }
			public static ResponseData<uint> MinAccessTime { get; set; }
			public static ResponseData<uint> NumberOfTrials { get; set; }
			public static ResponseData<uint> LastAccessLba { get; set; }
			public static ResponseData<int> MaxSlowDownCount { get; set; }
			public static ResponseData<int> IsRetried { get; set; }
			/// <summary>
			/// Raw log bytes; Reset nulls the reference without touching the array itself.
			/// </summary>
			public static ResponseData<byte[]> SenseLogBeforeRetry { get; set; }
			public static ResponseData<byte[]> SeekTimeLog { get; set; }
			public static ResponseData<String> OpTemperature { get; set; }
			public static ResponseData<string> IopDvd { get; set; }
			public static ResponseData<string> IopBd { get; set; }
			public static ResponseData<string> IopBdex2 { get; set; }
			public static ResponseData<string> DiopDvd { get; set; }
			public static ResponseData<string> DiopBd { get; set; }
			public static ResponseData<string> DiopBdex2 { get; set; }
			public static ResponseData<string> VopDvd { get; set; }
			public static ResponseData<string> VopBd { get; set; }
			public static ResponseData<string> VopBdex2 { get; set; }
			public static ResponseData<string> AuthType { get; set; }
			public static ResponseData<String> PlugOrientation { get; set; }
			public static ResponseData<String> FanControlMode { get; set; }
			/// <summary>
			/// Null after Reset.
			/// </summary>
			public static ResponseData<uint?> CurrentFanDuty { get; set; }
			public static ResponseData<string> ProductSerial { get; set; }
			public static ResponseData<string> BufCsDataForConsole { get; set; }
			public static ResponseData<string> BufCsDataForMcb { get; set; }
			public static ResponseData<string> ReferenceNumber { get; set; }
			public static ResponseData<string> ReferenceNumberMcb { get; set; }
			public static ResponseData<byte> CmtCount { get; set; }
			public static ResponseData<byte> SymptomCode { get; set; }
			public static ResponseData<string> SsdPercentageUsed { get; set; }
			public static ResponseData<string> SsdAvailableSpare { get; set; }
			public static ResponseData<String> AVHostKeyManagementIDCS { get; set; }
			public static ResponseData<String> DriveAVKeyManagementIDCS { get; set; }
			
			/// <summary>
			/// Clears every Diag entry in place to its type default; the wrappers stay the same
			/// objects, so references taken elsewhere see the reset values. A new entry must be
			/// added both to the static constructor and here, at any position.
			/// </summary>
			public static void Reset()
			{
				DiagVersion.Reset();
				Rtc.Reset();
				LanMacAddress.Reset();
				DevLanMacAddress.Reset();
				WLanMacAddress.Reset();
				BdMacAddress.Reset();
				OpenPsid.Reset();
				Idps.Reset();
				SdkVersion.Reset();
				EmcVersion.Reset();
				SysconVersion.Reset();
				Kicho.Reset();
				// ModelType and HwType both return to Unknown here.
				ModelType.Reset();
				HwType.Reset();
				OsBootMode.Reset();
				EtherLink.Reset();
				DriveAtapiAllocationLength.Reset();
				DriveAtapiTransferData.Reset();
				DriveAtapiSenseKey.Reset();
				DriveAtapiAsc.Reset();
				GetInformationInAdvanceVersion.Reset();
				ShutdownSystemVersion.Reset();
				MountDriveVersion.Reset();
				UnmountDriveVersion.Reset();
				UpdateDriveFirmwareVersion.Reset();
				TransportDriveAtapiCommandVerson.Reset();
				GetHardwareCondtionCommandVersion.Reset();
				GetDriveInformationVersion.Reset();
				StartDriveAgingVersion.Reset();
				DInfoCheckVersion.Reset();
				StoreDriveTraceabilityDataVersion.Reset();
				HdcpKsv.Reset();
				HostCkpIndex.Reset();
				DriveCkpIndex.Reset();
				// Placed apart from the other ATAPI entries; order is irrelevant because each line
				// touches one independent wrapper.
				DriveAtapiAscq.Reset();
				DriveAtapiVepData.Reset();
				DriveChallengeData.Reset();
				DriveBoardId.Reset();
				DriveAuthDriveKeyChallengeData.Reset();
				DriveAuthAvKeyChallengeData.Reset();
				DriveAuthHostKeyChallengeData.Reset();
				DriveAuthAvHostKeyChallengeData.Reset();
				DrivePairingKeyChallengeData.Reset();
				HostRevocationListChallengeData.Reset();
				DriveFwVersion.Reset();
				DriveGeneration.Reset();
				DriveOpId.Reset();
				DriveOpSerial.Reset();
				DriveSerial.Reset();
				ErrorCode.Reset();
				DriveFirmUpdateStatus.Reset();
				AverageAccessTimeA.Reset();
				MaxAccessTimeA.Reset();
				MinAccessTimeA.Reset();
				AverageAccessTimeB.Reset();
				MaxAccessTimeB.Reset();
				MinAccessTimeB.Reset();
				AverageAccessTime.Reset();
				MaxAccessTime.Reset();
				MinAccessTime.Reset();
				NumberOfTrials.Reset();
				LastAccessLba.Reset();
				MaxSlowDownCount.Reset();
				IsRetried.Reset();
				SenseLogBeforeRetry.Reset();
				SeekTimeLog.Reset();
				OpTemperature.Reset();
				IopDvd.Reset();
				IopBd.Reset();
				IopBdex2.Reset();
				DiopDvd.Reset();
				DiopBd.Reset();
				DiopBdex2.Reset();
				VopDvd.Reset();
				VopBd.Reset();
				VopBdex2.Reset();
				AuthType.Reset();
				PlugOrientation.Reset();
				FanControlMode.Reset();
				// Back to null, distinct from a measured duty of 0.
				CurrentFanDuty.Reset();
				ProductSerial.Reset();
				BufCsDataForConsole.Reset();
				BufCsDataForMcb.Reset();
				ReferenceNumber.Reset();
				ReferenceNumberMcb.Reset();
				CmtCount.Reset();
				SymptomCode.Reset();
				SsdPercentageUsed.Reset();
				SsdAvailableSpare.Reset();
				AVHostKeyManagementIDCS.Reset();
				DriveAVKeyManagementIDCS.Reset();
			}
		}

		/// <summary>
		/// Drive通信結果を格納するResponsDataオブジェクトを保持しているクラス
		/// </summary>
		public static class Drive
		{
			/// <summary>
			/// Runs once on first access to any Drive member; LogSense and JamiCheckCounter get
			/// empty collections, the disc-insert dictionaries start null, and the three
			/// ServoAdjust holders start with every field null.
			/// </summary>
			static Drive()
			{
				// Starts with an empty list so log pages can be appended without a null check.
				LogSense = new ResponseData<List<byte[]>>
				{
					Data = new List<byte[]>()
				};
				BuModelCode = new ResponseData<String>();
				OpSerial = new ResponseData<String>();
				OpData = new ResponseData<String>();
				OpId = new ResponseData<String>();
				LdcCorrAverage = new ResponseData<Double>();
				LdcCorrMax = new ResponseData<Double>();
				BisCorrAverage = new ResponseData<Double>();
				BisCorrMax = new ResponseData<Double>();
				ProcessId = new ResponseData<byte>();
				LoadingTime = new ResponseData<Int32>();
				DiscOutSW = new ResponseData<byte>();
				DiscInSW = new ResponseData<byte>();
				SwChuck = new ResponseData<byte>();
				SwEject = new ResponseData<byte>();
				ChkmissFlag = new ResponseData<byte>();
				DiscOutmask = new ResponseData<byte>();
				DiscInmask = new ResponseData<byte>();
				MaskChk = new ResponseData<byte>();
				IsDoneDriveConnectCheck = new ResponseData<bool>();
				DriveVersion = new ResponseData<String>();
				// The DVD, BD and BD TL adjustment sets are separate objects, so values written to
				// one do not appear in another.
				DvdServoAdjust = new ServoAdjust();
				BdServoAdjust = new ServoAdjust();
				BdTlServoAdjust = new ServoAdjust();
				// These six dictionary wrappers get no initializer, so Data stays null until a
				// command assigns a dictionary.
				DiscInsertFtNDriveData = new ResponseData<Dictionary<string, Tuple<JigJsonDrive.RequestDiscInsertFt, JigJsonDrive.ResponseDiscInsertFt>>>();
				DiscInsertFtNDriveTestkitData = new ResponseData<Dictionary<string, Tuple<JigJsonDrive.RequestDiscInsertFt, JigJsonDrive.ResponseDiscInsertFt>>>();
				DiscInsertFtTDriveData = new ResponseData<Dictionary<string, Tuple<JigJsonDrive.RequestDiscInsertFt, JigJsonDrive.ResponseDiscInsertFt>>>();
				DiscInsertElNDriveData = new ResponseData<Dictionary<string, Tuple<JigJsonDrive.RequestDiscInsertEl, JigJsonDrive.ResponseDiscInsertEl>>>();
				DiscInsertElNDriveTestkitData = new ResponseData<Dictionary<string, Tuple<JigJsonDrive.RequestDiscInsertEl, JigJsonDrive.ResponseDiscInsertEl>>>();
				DiscInsertElTDriveData = new ResponseData<Dictionary<string, Tuple<JigJsonDrive.RequestDiscInsertEl, JigJsonDrive.ResponseDiscInsertEl>>>();
				DiscInsertMedia = new ResponseData<String>();
				DiscInsertNum = new ResponseData<Int32>();
				// Created with an empty dictionary; Drive.Reset does not touch this entry, so its
				// counts carry over from one reset to the next.
				JamiCheckCounter = new ResponseData<Dictionary<string, int>>
				{
					Data = new Dictionary<string, int>()
				};
				IsBdtlServoSpindleError = new ResponseData<bool>();
				IsDvdServoSpindleError = new ResponseData<bool>();
				// The Iop and Vop entries are uint while the Diop entries are short, so only Diop
				// can hold negative values.
				IopDvd = new ResponseData<uint>();
				IopBdSl = new ResponseData<uint>();
				IopBdEx2 = new ResponseData<uint>();
				DiopDvd = new ResponseData<short>();
				DiopBdSl = new ResponseData<short>();
				DiopBdEx2 = new ResponseData<short>();
				VopDvd = new ResponseData<uint>();
				VopBdSl = new ResponseData<uint>();
				VopBdEx2 = new ResponseData<uint>();
				RequestCdbCommandName = new ResponseData<string>();
			}

			/// <summary>
			/// Plain holder of adjustment values, not a ResponseData; every property is nullable so
			/// null marks a value that was not received.
			/// </summary>
			public class ServoAdjust
			{
				/// <summary>
				/// Leaves every property null, the same state ServoAdjust.Reset produces.
				/// </summary>
				public ServoAdjust()
				{
				}

				/// <summary>
				/// Unsigned values use uint? and signed ones int?, so a negative value fits only
				/// the int? properties such as the offsets, biases, Tilt, HomePosOffset and
				/// ThermoTmp.
				/// </summary>
				public uint? VgaosM { get; set; }
				public uint? VgaosS1 { get; set; }
				public uint? VgaosS2 { get; set; }
				public int? AOffset { get; set; }
				public int? BOffset { get; set; }
				public int? COffset { get; set; }
				public int? DOffset { get; set; }
				public int? EOffset { get; set; }
				public int? FOffset { get; set; }
				public int? GOffset { get; set; }
				public int? HOffset { get; set; }
				public int? KbMfe { get; set; }
				public uint? KsMfe { get; set; }
				public int? KbSfe { get; set; }
				public uint? KsSfe { get; set; }
				public uint? KsfeNorm { get; set; }
				public uint? KfeShift { get; set; }
				public int? KfeNorm { get; set; }
				public uint? KteShift { get; set; }
				public int? KteNorm { get; set; }
				public int? TeBias { get; set; }
				public int? KbMpp { get; set; }
				public uint? KsMpp { get; set; }
				public int? KbSpp { get; set; }
				public uint? KsSpp { get; set; }
				public int? KsppNorm { get; set; }
				public uint? KceShift { get; set; }
				public int? KceNorm { get; set; }
				public int? CeBias { get; set; }
				public uint? SbadShift { get; set; }
				public uint? SbadNorm { get; set; }
				public uint? RfAtt { get; set; }
				public uint? RfFgagup { get; set; }
				public uint? RfAgcGain { get; set; }
				public uint? RfGcdac { get; set; }
				public uint? FcsLoopGain { get; set; }
				public uint? TrkLoopGain { get; set; }
				public int? Tilt { get; set; }
				public int? Fb { get; set; }
				public uint? Sa { get; set; }
				public int? HomePosOffset { get; set; }
				public int? ThermoTmp { get; set; }
				public uint? FeLevel { get; set; }
				public uint? PiLevel { get; set; }
				public uint? SurfPiLevel { get; set; }
				public uint? PiLevelLowGain { get; set; }
				public uint? RfvgaFixval { get; set; }
				public uint? RfvgaRealgain { get; set; }
				
				/// <summary>
				/// Nulls all 48 properties; a property added to the class must also be added here
				/// or it keeps its value across this call.
				/// </summary>
				public void Reset()
				{
					VgaosM = null;
					VgaosS1 = null;
					VgaosS2 = null;
					AOffset = null;
					BOffset = null;
					COffset = null;
					DOffset = null;
					EOffset = null;
					FOffset = null;
					GOffset = null;
					HOffset = null;
					KbMfe = null;
					KsMfe = null;
					KbSfe = null;
					KsSfe = null;
					KsfeNorm = null;
					KfeShift = null;
					KfeNorm = null;
					KteShift = null;
					KteNorm = null;
					TeBias = null;
					KbMpp = null;
					KsMpp = null;
					KbSpp = null;
					KsSpp = null;
					KsppNorm = null;
					KceShift = null;
					KceNorm = null;
					CeBias = null;
					SbadShift = null;
					SbadNorm = null;
					RfAtt = null;
					RfFgagup = null;
					RfAgcGain = null;
					RfGcdac = null;
					FcsLoopGain = null;
					TrkLoopGain = null;
					Tilt = null;
					Fb = null;
					Sa = null;
					HomePosOffset = null;
					ThermoTmp = null;
					FeLevel = null;
					PiLevel = null;
					SurfPiLevel = null;
					PiLevelLowGain = null;
					RfvgaFixval = null;
					RfvgaRealgain = null;
				}
			}
			
			/// <summary>
			/// Public setters; Drive.Reset assigns new instances to these rather than calling
			/// ServoAdjust.Reset, so a reference taken before Reset keeps the old values.
			/// </summary>
			public static ServoAdjust DvdServoAdjust { get; set; }
			public static ServoAdjust BdServoAdjust { get; set; }
			public static ServoAdjust BdTlServoAdjust { get; set; }
			/// <summary>
			/// Drive.Reset replaces this wrapper with a new one holding an empty list.
			/// </summary>
			public static ResponseData<List<byte[]>> LogSense { get; set; }
			public static ResponseData<String> BuModelCode { get; set; }
			public static ResponseData<String> OpSerial { get; set; }
			public static ResponseData<String> OpData { get; set; }
			public static ResponseData<String> OpId { get; set; }
			public static ResponseData<Double> LdcCorrAverage { get; set; }
			public static ResponseData<Double> LdcCorrMax { get; set; }
			public static ResponseData<Double> BisCorrAverage { get; set; }
			public static ResponseData<Double> BisCorrMax { get; set; }
			public static ResponseData<byte> ProcessId { get; set; }
			/// <summary>
			/// LoadingTime is a signed int and resets to 0.
			/// </summary>
			public static ResponseData<Int32> LoadingTime { get; set; }
			/// <summary>
			/// The switch, flag and mask entries are bytes and read 0 after Reset.
			/// </summary>
			public static ResponseData<byte> DiscOutSW { get; set; }
			public static ResponseData<byte> DiscInSW { get; set; }
			public static ResponseData<byte> SwChuck { get; set; }
			public static ResponseData<byte> SwEject { get; set; }
			public static ResponseData<byte> ChkmissFlag { get; set; }
			public static ResponseData<byte> DiscOutmask { get; set; }
			public static ResponseData<byte> DiscInmask { get; set; }
			public static ResponseData<byte> MaskChk { get; set; }
			/// <summary>
			/// False after Reset.
			/// </summary>
			public static ResponseData<bool> IsDoneDriveConnectCheck { get; set; }
			public static ResponseData<String> DriveVersion { get; set; }
			/// <summary>
			/// Keyed by string; each value pairs a request with its response. Drive.Reset swaps in
			/// a new wrapper whose Data is null.
			/// </summary>
			public static ResponseData<Dictionary<String, Tuple<JigJsonDrive.RequestDiscInsertFt, JigJsonDrive.ResponseDiscInsertFt>>> DiscInsertFtNDriveData { get; set; }
			public static ResponseData<Dictionary<String, Tuple<JigJsonDrive.RequestDiscInsertFt, JigJsonDrive.ResponseDiscInsertFt>>> DiscInsertFtNDriveTestkitData { get; set; }
			public static ResponseData<Dictionary<String, Tuple<JigJsonDrive.RequestDiscInsertFt, JigJsonDrive.ResponseDiscInsertFt>>> DiscInsertFtTDriveData { get; set; }
			public static ResponseData<Dictionary<String, Tuple<JigJsonDrive.RequestDiscInsertEl, JigJsonDrive.ResponseDiscInsertEl>>> DiscInsertElNDriveData { get; set; }
			public static ResponseData<Dictionary<String, Tuple<JigJsonDrive.RequestDiscInsertEl, JigJsonDrive.ResponseDiscInsertEl>>> DiscInsertElNDriveTestkitData { get; set; }
			public static ResponseData<Dictionary<String, Tuple<JigJsonDrive.RequestDiscInsertEl, JigJsonDrive.ResponseDiscInsertEl>>> DiscInsertElTDriveData { get; set; }
			public static ResponseData<String> DiscInsertMedia { get; set; }
			public static ResponseData<Int32> DiscInsertNum { get; set; }
			/// <summary>
			/// Not cleared by Drive.Reset, so its entries survive every reset.
			/// </summary>
			public static ResponseData<Dictionary<String, int>> JamiCheckCounter { get; set; }
			public static ResponseData<bool> IsBdtlServoSpindleError { get; set; }
			public static ResponseData<bool> IsDvdServoSpindleError { get; set; }
			public static ResponseData<uint> IopDvd { get; set; }
			public static ResponseData<uint> IopBdSl { get; set; }
			public static ResponseData<uint> IopBdEx2 { get; set; }
			/// <summary>
			/// Signed short, range -32768 to 32767, resets to 0.
			/// </summary>
			public static ResponseData<short> DiopDvd { get; set; }
			public static ResponseData<short> DiopBdSl { get; set; }
			public static ResponseData<short> DiopBdEx2 { get; set; }
			public static ResponseData<uint> VopDvd { get; set; }
			public static ResponseData<uint> VopBdSl { get; set; }
			public static ResponseData<uint> VopBdEx2 { get; set; }
			public static ResponseData<string> RequestCdbCommandName { get; set; }

			/// <summary>
			/// Mixes two ways of clearing: most entries are cleared in place, while LogSense, the
			/// ServoAdjust holders and the disc-insert wrappers are replaced by new objects. Code
			/// that keeps a Drive wrapper or ServoAdjust across a Reset holds the old object
			/// instead of the current one.
			/// </summary>
			public static void Reset()
			{
				// Clears the old wrapper first so any caller still holding it sees null Data, then
				// installs a new wrapper whose list is empty.
				LogSense.Reset();
				LogSense = new ResponseData<List<byte[]>>
				{
					Data = new List<byte[]>()
				};
				BuModelCode.Reset();
				OpSerial.Reset();
				OpData.Reset();
				OpId.Reset();
				LdcCorrAverage.Reset();
				LdcCorrMax.Reset();
				BisCorrAverage.Reset();
				BisCorrMax.Reset();
				ProcessId.Reset();
				LoadingTime.Reset();
				DiscOutSW.Reset();
				DiscInSW.Reset();
				SwChuck.Reset();
				SwEject.Reset();
				ChkmissFlag.Reset();
				DiscOutmask.Reset();
				DiscInmask.Reset();
				MaskChk.Reset();
				IsDoneDriveConnectCheck.Reset();
				DriveVersion.Reset();
				// A fresh instance has every property null, matching what ServoAdjust.Reset would
				// do to the old one.
				DvdServoAdjust = new ServoAdjust();
				BdServoAdjust = new ServoAdjust();
				BdTlServoAdjust = new ServoAdjust();
				// The old wrapper's Data becomes null and the property then gets a new wrapper
				// whose Data is null as well.
				DiscInsertFtNDriveData.Reset();
				DiscInsertFtNDriveData = new ResponseData<Dictionary<string, Tuple<JigJsonDrive.RequestDiscInsertFt, JigJsonDrive.ResponseDiscInsertFt>>>();
				DiscInsertFtNDriveTestkitData.Reset();
				DiscInsertFtNDriveTestkitData = new ResponseData<Dictionary<string, Tuple<JigJsonDrive.RequestDiscInsertFt, JigJsonDrive.ResponseDiscInsertFt>>>();
				DiscInsertFtTDriveData.Reset();
				DiscInsertFtTDriveData = new ResponseData<Dictionary<string, Tuple<JigJsonDrive.RequestDiscInsertFt, JigJsonDrive.ResponseDiscInsertFt>>>();
				DiscInsertElNDriveData.Reset();
				DiscInsertElNDriveData = new ResponseData<Dictionary<string, Tuple<JigJsonDrive.RequestDiscInsertEl, JigJsonDrive.ResponseDiscInsertEl>>>();
				DiscInsertElTDriveData.Reset();
				DiscInsertElNDriveTestkitData = new ResponseData<Dictionary<string, Tuple<JigJsonDrive.RequestDiscInsertEl, JigJsonDrive.ResponseDiscInsertEl>>>();
				DiscInsertElNDriveTestkitData.Reset();
				DiscInsertElTDriveData = new ResponseData<Dictionary<string, Tuple<JigJsonDrive.RequestDiscInsertEl, JigJsonDrive.ResponseDiscInsertEl>>>();
				// DiscInsertMedia becomes null and DiscInsertNum 0.
				DiscInsertMedia.Reset();
				DiscInsertNum.Reset();
				// Both spindle error flags return to false.
				IsBdtlServoSpindleError.Reset();
				IsDvdServoSpindleError.Reset();
				IopDvd.Reset();
				IopBdSl.Reset();
				IopBdEx2.Reset();
				DiopDvd.Reset();
				DiopBdSl.Reset();
				DiopBdEx2.Reset();
				VopDvd.Reset();
				VopBdSl.Reset();
				VopBdEx2.Reset();
				RequestCdbCommandName.Reset();
			}
		}

		/// <summary>
		/// KernelDiag通信結果を格納するResponsDataオブジェクトを保持しているクラス
		/// </summary>
		public static class KernelDiag
		{
			/// <summary>
			/// Single string wrapper, null until set; separate from Diag.DiagVersion and
			/// NetworkLoader.DiagVersion.
			/// </summary>
			static KernelDiag()
			{
				DiagVersion = new ResponseData<String>();
			}
			
			public static ResponseData<String> DiagVersion { get; set; }
			public static void Reset()
			{
				DiagVersion.Reset();
			}
		}

		/// <summary>
		/// NetworkLoader通信結果を格納するResponsDataオブジェクトを保持しているクラス
		/// </summary>
		public static class NetworkLoader
		{
			/// <summary>
			/// Same shape as KernelDiag, with its own DiagVersion that is reset independently.
			/// </summary>
			static NetworkLoader()
			{
				DiagVersion = new ResponseData<String>();
			}
			
			public static ResponseData<String> DiagVersion { get; set; }
			public static void Reset()
			{
				DiagVersion.Reset();
			}
		}

		/// <summary>
		/// HdmiTester通信結果を格納するResponsDataオブジェクトを保持しているクラス
		/// </summary>
		public static class HdmiTester
		{
			/// <summary>
			/// Nine string entries, all null until a command stores a value.
			/// </summary>
			static HdmiTester()
			{
				VaName = new ResponseData<String>();
				SerialNo = new ResponseData<String>();
				MainFwVersion = new ResponseData<String>();
				HdmiFwVersion = new ResponseData<String>();
				FpgaVersion = new ResponseData<String>();
				Calibration = new ResponseData<String>();
				ConfigVersion = new ResponseData<String>();
				VaStoreNo = new ResponseData<String>();
				ConfigFileName = new ResponseData<string>();
			}
			
			public static ResponseData<String> VaName { get; set; }
			public static ResponseData<String> SerialNo { get; set; }
			public static ResponseData<String> MainFwVersion { get; set; }
			public static ResponseData<String> HdmiFwVersion { get; set; }
			public static ResponseData<String> FpgaVersion { get; set; }
			public static ResponseData<String> Calibration { get; set; }
			public static ResponseData<String> ConfigVersion { get; set; }
			public static ResponseData<String> VaStoreNo { get; set; }
			public static ResponseData<string> ConfigFileName { get; set; }
			
			/// <summary>
			/// Clears all nine entries in place.
			/// </summary>
			public static void Reset()
			{
				VaName.Reset();
				SerialNo.Reset();
				MainFwVersion.Reset();
				HdmiFwVersion.Reset();
				FpgaVersion.Reset();
				Calibration.Reset();
				ConfigVersion.Reset();
				VaStoreNo.Reset();
				ConfigFileName.Reset();
			}
		}

		/// <summary>
		/// Common通信結果を格納するResponsDataオブジェクトを保持しているクラス
		/// </summary>
		public static class Common
		{
			/// <summary>
			/// Runs once on first access to any Common member. ProtoMacAddr, JigErrorInfo,
			/// DeleteSoundList and ExecCommandList start with null Data, while the three
			/// traceability collections and SymptomCodeDic start empty; Reset later gives all of
			/// these empty or filled collections.
			/// </summary>
			static Common()
			{
				SocCuid = new ResponseData<String>();
				// Null Data here; Common.Reset installs an empty dictionary.
				ProtoMacAddr = new ResponseData<Dictionary<string, string>>();
				JigErrorInfo = new ResponseData<Dictionary<JigCustomException.Info, JigErrorDefinition.Data>>();
				DriveSerial = new ResponseData<string>();
				EmcWriterFwChallenge = new ResponseData<String>();
				KichoDiagChallenge = new ResponseData<String>();
				SochoDiagMModeChallenge = new ResponseData<String>();
				ImagePackageId = new ResponseData<String>();
				ModelName = new ResponseData<string>();
				CpBoxModelName = new ResponseData<string>();
				IsDriveExist = new ResponseData<bool>();
				KouteiFlag = new ResponseData<String>();
				KibanId = new ResponseData<string>();
				ReferenceNumberForFileName = new ResponseData<String>();
				SymptomCodeForInfoItem = new ResponseData<String>();
				RepairStyle = new ResponseData<string>();
				ProductSerial = new ResponseData<string>();
				Chassis = new ResponseData<String>();
				CpboxKibanId = new ResponseData<string>();
				SubKibanId = new ResponseData<String>();
				TrayIdBin = new ResponseData<string>();
				TrayIdStr = new ResponseData<string>();
				TrayId = new ResponseData<string>();
				IsSeqSkip = new ResponseData<bool>();
				IsBoardExist = new ResponseData<bool>();
				TmpLogFolder = new ResponseData<String>();
				TmpLogFolderName = new ResponseData<String>();
				LogFileOpenPath = new ResponseData<string>();
				ModelInfo = new ResponseData<Model>();
				ModelInfoFromTrayId = new ResponseData<Model>();
				DeleteSoundList = new ResponseData<List<string>>();
				Gddr6Vendor = new ResponseData<string>();
				// Each list item is a tuple of a string and a JigForm.TraceabilityViewer value.
				TraceabilityForViewerList = new ResponseData<List<(string, JigForm.TraceabilityViewer)>>()
				{
					Data = new List<(string, JigForm.TraceabilityViewer)>()
				};
				TraceabilityModelNameDic = new ResponseData<Dictionary<string, string>>()
				{
					Data = new Dictionary<string, string>()
				};
				TraceabilityResetCodeDic = new ResponseData<Dictionary<string, string>>()
				{
					Data = new Dictionary<string, string>()
				};
				// Nullable decimal, null until a range is stored.
				TraceabilityWeightRangeHv60Kgv = new ResponseData<decimal?>();
				CpboxIpAddress = new ResponseData<string>();
				// State and Result hold JigController.Status values; Reset sets them to their
				// type's default.
				State = new ResponseData<JigController.Status.STATE>();
				Result = new ResponseData<JigController.Status.RESULT>();
				// Keys are Tuple<string,string>, which compares by its two strings, so two
				// separately built tuples with equal strings address the same entry.
				ExecCommandList = new ResponseData<Dictionary<Tuple<string, string>, string>>();
				// The UV total times are uint and reset to 0; the matching last-time entries are
				// strings and reset to null.
				KibanIdUvTotalTime = new ResponseData<uint>();
				KibanIdUvLastTime = new ResponseData<string>();
				HeatSinkIdUvTotalTime = new ResponseData<uint>();
				HeatSinkIdUvLastTime = new ResponseData<string>();
				// Empty until Common.Reset fills it with the code table.
				SymptomCodeDic = new ResponseData<Dictionary<string, byte>>
				{
					Data = new Dictionary<string, byte>()
				};
			}

			/// <summary>
			/// Unknown is 0, so ModelInfo and ModelInfoFromTrayId read Unknown after Reset; Devkit,
			/// EigerDevkit and DenaliDevkit are separate members with their own values.
			/// </summary>
			public enum Model
			{
				/// <summary>
				/// 不明
				/// </summary>
				Unknown = 0,
				Eiger = 1,
				Denali = 2,
				/// <summary>
				/// Testkit
				/// </summary>
				EigerTestKit = 3,
				/// <summary>
				/// 開発用
				/// </summary>
				Devkit = 4,
				EigerDevkit = 5,
				DenaliDevkit = 6,
			}
			
			public static ResponseData<String> SocCuid { get; set; }
			public static ResponseData<Dictionary<String, String>> ProtoMacAddr { get; set; }
			public static ResponseData<Dictionary<JigCustomException.Info, JigErrorDefinition.Data>> JigErrorInfo { get; set; }
			public static ResponseData<string> DriveSerial { get; set; }
			public static ResponseData<String> EmcWriterFwChallenge { get; set; }
			public static ResponseData<String> KichoDiagChallenge { get; set; }
			public static ResponseData<String> SochoDiagMModeChallenge { get; set; }
			public static ResponseData<String> ImagePackageId { get; set; }
			public static ResponseData<string> ModelName { get; set; }
			public static ResponseData<string> CpBoxModelName { get; set; }
			public static ResponseData<bool> IsDriveExist { get; set; }
			public static ResponseData<String> KouteiFlag { get; set; }
			/// <summary>
			/// Separate from Barcode.KibanId and Nvs.KibanId; each group clears only its own.
			/// </summary>
			public static ResponseData<string> KibanId { get; set; }
			public static ResponseData<String> ReferenceNumberForFileName { get; set; }
			public static ResponseData<String> SymptomCodeForInfoItem { get; set; }
			public static ResponseData<string> RepairStyle { get; set; }
			public static ResponseData<string> ProductSerial { get; set; }
			public static ResponseData<String> Chassis { get; set; }
			public static ResponseData<string> CpboxKibanId { get; set; }
			public static ResponseData<String> SubKibanId { get; set; }
			public static ResponseData<string> TrayIdBin { get; set; }
			public static ResponseData<string> TrayIdStr { get; set; }
			public static ResponseData<string> TrayId { get; set; }
			public static ResponseData<bool> IsSeqSkip { get; set; }
			public static ResponseData<bool> IsBoardExist { get; set; }
			/// <summary>
			/// TmpLogFolder and TmpLogFolderName are left out of Common.Reset, so they keep their
			/// values across resets.
			/// </summary>
			public static ResponseData<String> TmpLogFolder { get; set; }
			public static ResponseData<String> TmpLogFolderName { get; set; }
			public static ResponseData<string> LogFileOpenPath { get; set; }
			public static ResponseData<Model> ModelInfo { get; set; }
			public static ResponseData<Model> ModelInfoFromTrayId { get; set; }
			public static ResponseData<List<string>> DeleteSoundList { get; set; }
			public static ResponseData<string> Gddr6Vendor { get; set; }
			/// <summary>
			/// List of string and viewer pairs; Reset replaces it with an empty list.
			/// </summary>
			public static ResponseData<List<(string, JigForm.TraceabilityViewer)>> TraceabilityForViewerList { get; set; }
			public static ResponseData<Dictionary<string, string>> TraceabilityModelNameDic { get; set; }
			public static ResponseData<Dictionary<string, string>> TraceabilityResetCodeDic { get; set; }
			public static ResponseData<Decimal?> TraceabilityWeightRangeHv60Kgv { get; set; }
			public static ResponseData<string> CpboxIpAddress { get; set; }
			public static ResponseData<JigController.Status.STATE> State { get; set; }
			public static ResponseData<JigController.Status.RESULT> Result { get; set; }
			/// <summary>
			/// Null until Reset, then an empty dictionary.
			/// </summary>
			public static ResponseData<Dictionary<Tuple<String, String>, String>> ExecCommandList { get; set; }
			public static ResponseData<uint> KibanIdUvTotalTime { get; set; }
			public static ResponseData<string> KibanIdUvLastTime { get; set; }
			public static ResponseData<uint> HeatSinkIdUvTotalTime { get; set; }
			public static ResponseData<string> HeatSinkIdUvLastTime { get; set; }
			/// <summary>
			/// Maps four-character codes to byte numbers; filled only by Common.Reset.
			/// </summary>
			public static ResponseData<Dictionary<string, byte>> SymptomCodeDic { get; set; }
			
			/// <summary>
			/// Clears entries in place and gives collection-valued entries new empty instances on
			/// the same wrapper objects, so unlike Drive and Plc the wrappers themselves stay the
			/// same. A list or dictionary fetched from Data before this call keeps its contents,
			/// while the wrapper now points at a new one.
			/// </summary>
			public static void Reset()
			{
				SocCuid.Reset();
				ProtoMacAddr.Reset();
				// Reset leaves null, then this assigns a new empty dictionary; the pair of steps
				// means Data is not left null after Reset.
				ProtoMacAddr.Data = new Dictionary<String, String>();
				JigErrorInfo.Reset();
				JigErrorInfo.Data = new Dictionary<JigCustomException.Info, JigErrorDefinition.Data>();
				DriveSerial.Reset();
				EmcWriterFwChallenge.Reset();
				KichoDiagChallenge.Reset();
				SochoDiagMModeChallenge.Reset();
				ImagePackageId.Reset();
				ModelName.Reset();
				CpBoxModelName.Reset();
				IsDriveExist.Reset();
				KouteiFlag.Reset();
				KibanId.Reset();
				ReferenceNumberForFileName.Reset();
				SymptomCodeForInfoItem.Reset();
				RepairStyle.Reset();
				ProductSerial.Reset();
				Chassis.Reset();
				CpboxKibanId.Reset();
				SubKibanId.Reset();
				TrayIdBin.Reset();
				TrayIdStr.Reset();
				TrayId.Reset();
				IsSeqSkip.Reset();
				IsBoardExist.Reset();
				LogFileOpenPath.Reset();
				// ModelInfo and ModelInfoFromTrayId return to Model.Unknown.
				ModelInfo.Reset();
				ModelInfoFromTrayId.Reset();
				DeleteSoundList.Reset();
				DeleteSoundList.Data = new List<String>();
				Gddr6Vendor.Reset();
				TraceabilityForViewerList.Reset();
				TraceabilityForViewerList.Data = new List<(string, JigForm.TraceabilityViewer)>();
				TraceabilityModelNameDic.Reset();
				TraceabilityModelNameDic.Data = new Dictionary<string, string>();
				TraceabilityResetCodeDic.Reset();
				TraceabilityResetCodeDic.Data = new Dictionary<String, String>();
				TraceabilityWeightRangeHv60Kgv.Reset();
				CpboxIpAddress.Reset();
				State.Reset();
				Result.Reset();
				ExecCommandList.Reset();
				ExecCommandList.Data = new Dictionary<Tuple<String, String>, String>();
				KibanIdUvTotalTime.Reset();
				KibanIdUvLastTime.Reset();
				HeatSinkIdUvTotalTime.Reset();
				HeatSinkIdUvLastTime.Reset();
				// Data goes to null and is immediately replaced by the full table, so the
				// dictionary is rebuilt on every Reset.
				SymptomCodeDic.Reset();
				// Fixed table in which codes map to consecutive bytes 1 through 84 in listed
				// order, e.g. "R001" gives 1, "N000" gives 12 and "W040" gives 84. The initializer
				// calls Add, so a duplicated code throws ArgumentException at Reset, and a value
				// above 255 will not compile as a byte.
				SymptomCodeDic.Data = new Dictionary<String, Byte>()
				{
					{ "R001", 1 },
					{ "R002", 2 },
					{ "R003", 3 },
					{ "R004", 4 },
					{ "R005", 5 },
					{ "R006", 6 },
					{ "R007", 7 },
					{ "R008", 8 },
					{ "R009", 9 },
					{ "R010", 10 },
					{ "R011", 11 },
					{ "N000", 12 },
					{ "Y010", 13 },
					{ "U010", 14 },
					{ "U020", 15 },
					{ "U030", 16 },
					{ "U040", 17 },
					{ "U050", 18 },
					{ "U060", 19 },
					{ "U090", 20 },
					{ "X010", 21 },
					{ "X020", 22 },
					{ "X030", 23 },
					{ "X090", 24 },
					{ "T010", 25 },
					{ "T020", 26 },
					{ "T030", 27 },
					{ "T040", 28 },
					{ "S010", 29 },
					{ "S020", 30 },
					{ "A010", 31 },
					{ "A020", 32 },
					{ "A021", 33 },
					{ "A030", 34 },
					{ "A040", 35 },
					{ "A050", 36 },
					{ "V010", 37 },
					{ "G010", 38 },
					{ "G011", 39 },
					{ "G020", 40 },
					{ "F010", 41 },
					{ "P010", 42 },
					{ "P020", 43 },
					{ "P030", 44 },
					{ "P040", 45 },
					{ "P050", 46 },
					{ "Q010", 47 },
					{ "L010", 48 },
					{ "L020", 49 },
					{ "L030", 50 },
					{ "D010", 51 },
					{ "C010", 52 },
					{ "C020", 53 },
					{ "C030", 54 },
					{ "H010", 55 },
					{ "H020", 56 },
					{ "H090", 57 },
					{ "M010", 58 },
					{ "M020", 59 },
					{ "W010", 60 },
					{ "W020", 61 },
					{ "W030", 62 },
					{ "K010", 63 },
					{ "K020", 64 },
					{ "K090", 65 },
					{ "J010", 66 },
					{ "J020", 67 },
					{ "Z000", 68 },
					{ "T031", 69 },
					{ "A022", 70 },
					{ "A023", 71 },
					{ "V020", 72 },
					{ "V030", 73 },
					{ "G012", 74 },
					{ "G013", 75 },
					{ "G014", 76 },
					{ "P059", 77 },
					{ "D020", 78 },
					{ "D021", 79 },
					{ "C021", 80 },
					{ "C022", 81 },
					{ "W011", 82 },
					{ "W021", 83 },
					{ "W040", 84 },
				};
			}
		}

		/// <summary>
		/// ProductionSystem通信結果を格納するResponsDataオブジェクトを保持しているクラス
		/// </summary>
		public static class ProductionSystem
		{
			/// <summary>
			/// All five wrappers start with null Data, including the StepNo dictionary.
			/// </summary>
			static ProductionSystem()
			{
				StepNo = new ResponseData<Dictionary<string, Tuple<string, string>>>();
				MainSeqName = new ResponseData<String>();
				SubSeqName = new ResponseData<String>();
				ProcessCode = new ResponseData<String>();
				PdmDefectId = new ResponseData<String>();
			}
			
			/// <summary>
			/// Keyed by string with a pair of strings as value; Reset does not clear it.
			/// </summary>
			public static ResponseData<Dictionary<String, Tuple<String, String>>> StepNo { get; set; }
			public static ResponseData<String> MainSeqName { get; set; }
			public static ResponseData<String> SubSeqName { get; set; }
			public static ResponseData<String> ProcessCode { get; set; }
			public static ResponseData<String> PdmDefectId { get; set; }
			
			/// <summary>
			/// Clears MainSeqName, SubSeqName and PdmDefectId only; StepNo and ProcessCode keep
			/// their values across resets.
			/// </summary>
			public static void Reset()
			{
				MainSeqName.Reset();
				SubSeqName.Reset();
				PdmDefectId.Reset();
			}
		}

		/// <summary>
		/// Plc通信結果を格納するResponsDataオブジェクトを保持しているクラス
		/// </summary>
		public static class Plc
		{
			/// <summary>
			/// The four register dictionaries start with null Data; Plc.Reset replaces them with
			/// wrappers holding empty dictionaries.
			/// </summary>
			static Plc()
			{
				HasSetIn = new ResponseData<bool>();
				MaintenanceMessage = new ResponseData<string>();
				M2UsedMessage = new ResponseData<string>();
				MaintenancePassMessage = new ResponseData<string>();
				IsTimCheck = new ResponseData<bool>();
				PosCode = new ResponseData<String>();
				IsAutoCableInOut = new ResponseData<bool>();
				// int and Int32 are the same type, as are uint and UInt32, so the declarations
				// below and the Reset assignments agree.
				ModelRegister = new ResponseData<Dictionary<string, int>>();
				DestRegister = new ResponseData<Dictionary<String, Int32>>();
				UpperPanelRegister = new ResponseData<Dictionary<String, UInt32>>();
				LowerPanelRegister = new ResponseData<Dictionary<String, UInt32>>();
				IsUvKibanId = new ResponseData<bool>();
			}
			
			/// <summary>
			/// False after Reset.
			/// </summary>
			public static ResponseData<bool> HasSetIn { get; set; }
			public static ResponseData<String> MaintenanceMessage { get; set; }
			public static ResponseData<String> M2UsedMessage { get; set; }
			public static ResponseData<String> MaintenancePassMessage { get; set; }
			public static ResponseData<bool> IsTimCheck { get; set; }
			public static ResponseData<String> PosCode { get; set; }
			public static ResponseData<bool> IsAutoCableInOut { get; set; }
			/// <summary>
			/// Replaced by a new wrapper on every Reset.
			/// </summary>
			public static ResponseData<Dictionary<String, Int32>> ModelRegister { get; set; }
			public static ResponseData<Dictionary<String, Int32>> DestRegister { get; set; }
			public static ResponseData<Dictionary<String, UInt32>> UpperPanelRegister { get; set; }
			public static ResponseData<Dictionary<String, UInt32>> LowerPanelRegister { get; set; }
			public static ResponseData<bool> IsUvKibanId { get; set; }
			
			/// <summary>
			/// Boolean and string entries are cleared in place; the register wrappers are cleared
			/// and then replaced, so a reference held from before sees null Data while the property
			/// now gives an empty dictionary.
			/// </summary>
			public static void Reset()
			{
				HasSetIn.Reset();
				MaintenanceMessage.Reset();
				MaintenancePassMessage.Reset();
				M2UsedMessage.Reset();
				IsTimCheck.Reset();
				PosCode.Reset();
				IsAutoCableInOut.Reset();
				ModelRegister.Reset();
				// The object initializer sets Data before the property is assigned, so the new
				// wrapper is never seen through this property with null Data.
				ModelRegister = new ResponseData<Dictionary<string, int>>
				{
					Data = new Dictionary<string, int>()
				};
				DestRegister.Reset();
				DestRegister = new ResponseData<Dictionary<string, int>>
				{
					Data = new Dictionary<string, int>()
				};
				UpperPanelRegister.Reset();
				UpperPanelRegister = new ResponseData<Dictionary<string, uint>>
				{
					Data = new Dictionary<string, uint>()
				};
				LowerPanelRegister.Reset();
				LowerPanelRegister = new ResponseData<Dictionary<string, uint>>
				{
					Data = new Dictionary<string, uint>()
				};
				// False after Reset.
				IsUvKibanId.Reset();
			}
		}

		/// <summary>
		/// Error通信結果を格納するResponsDataオブジェクトを保持しているクラス
		/// </summary>
		public static class Error
		{
			/// <summary>
			/// Seven string entries, all null until set.
			/// </summary>
			static Error()
			{
				ErrorInspection = new ResponseData<String>();
				ErrorNo = new ResponseData<String>();
				ErrorTime = new ResponseData<String>();
				Tact = new ResponseData<String>();
				DetailMessage = new ResponseData<String>();
				SequenceCount = new ResponseData<string>();
				ErrorFile = new ResponseData<string>();
			}
			
			/// <summary>
			/// Strings only, so each reads null after Reset, including time and count values stored
			/// as text.
			/// </summary>
			public static ResponseData<String> ErrorInspection { get; set; }
			public static ResponseData<String> ErrorNo { get; set; }
			public static ResponseData<String> ErrorTime { get; set; }
			public static ResponseData<String> Tact { get; set; }
			public static ResponseData<String> DetailMessage { get; set; }
			public static ResponseData<string> SequenceCount { get; set; }
			public static ResponseData<string> ErrorFile { get; set; }
			
			/// <summary>
			/// Clears all seven entries in place.
			/// </summary>
			public static void Reset()
			{
				ErrorInspection.Reset();
				ErrorNo.Reset();
				ErrorTime.Reset();
				Tact.Reset();
				DetailMessage.Reset();
				SequenceCount.Reset();
				ErrorFile.Reset();
			}
		}

		/// <summary>
		/// 送信結果を格納するクラス
		/// </summary>
		/// <typeparam name="T"> 型の指定 </typeparam>
		public class ResponseData<T>
		{
			/// <summary>
			/// 受信結果アクセサ
			/// </summary>
			public T Data { get; set; }

			/// <summary>
			/// 初期化処理
			/// </summary>
			public void Reset() => Data = default(T);
		}
	}
}
