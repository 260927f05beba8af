/*
 * Runs a disc-eject test on an optical drive through diagnostic ATAPI commands, then judges the
 * measured stop and eject times against per-media limits. One of the three Setup methods must run
 * first: it pairs request and response limits by media name into the table for its drive kind, and
 * it resets the pending eject judgments. RequestAndResponse then picks the table by drive kind and
 * runs the sequence: VU init, an LBA 0 read, stop, stop-time check, reduced voltage, eject and
 * eject-time measurement. A failed stop time throws at once. An eject-time result is only stored,
 * and DiscEjectLoaderJudge later takes it from ejectJudgeDic and raises the NG. Measured values go
 * into dataLogDic, which is written to the factory data log after every run.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonDrive;
using LanteVo.Common.Log;
using LanteVo.Command.Cdb;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LanteVo.Command.Diag;
using LanteVo.Command.Diag.Interface;

namespace LanteVo.Command.Drive
{
	class DiscEject : DriveBase
	{
		#region Member variable
		const string BDROMSL = "BD-ROM_SL";

		/// <summary>
		/// Media limits for N drives, selected when IsCex is true; the Testkit table below is used
		/// for N drives when it is false.
		/// </summary>
		private readonly Dictionary<string, Tuple<RequestDiscEject, ResponseDiscEject>> mediaDicNDrive;
		private readonly Dictionary<string, Tuple<RequestDiscEject, ResponseDiscEject>> mediaDicNDriveTestkit;
		private readonly Dictionary<string, Tuple<RequestDiscEject, ResponseDiscEject>> mediaDicTDrive;

		/// <summary>
		/// Pending eject-time results keyed by media name, filled by GetEjectTimer and consumed one
		/// at a time by DiscEjectLoaderJudge. Each Setup method replaces it with an empty
		/// dictionary, so any unjudged results are dropped.
		/// </summary>
		private Dictionary<string, JudgeStore> ejectJudgeDic;
		#endregion

		#region Data log
		/// <summary>
		/// Each array holds name, unit and value. Index 2 starts as "-" and is overwritten by the
		/// measurements. Because the dictionary lives for the whole instance, a run that fails
		/// before measuring logs the last value written on this instance.
		/// </summary>
		Dictionary<DataLogKey, string[]> dataLogDic = new Dictionary<DataLogKey, string[]>()
		{
			{ DataLogKey.StopTime, new string[3] { "StopTime", "[msec]", "-" } },
			{ DataLogKey.EjectTime, new string[3] { "EjectTime", "[msec]", "-" } },
		};

		enum DataLogKey { StopTime, EjectTime, }
		#endregion

		public DiscEject(DiagCommand diagCommand)
			: base(diagCommand)
		{
			this.mediaDicNDrive = new Dictionary<string, Tuple<RequestDiscEject, ResponseDiscEject>>();
			this.mediaDicNDriveTestkit = new Dictionary<string, Tuple<RequestDiscEject, ResponseDiscEject>>();
			this.mediaDicTDrive = new Dictionary<string, Tuple<RequestDiscEject, ResponseDiscEject>>();
		}

		/// <param name="reqData">Command input.</param>
		public async Task SetupNDrive(Dictionary<string, RequestDiscEject> reqData, Dictionary<string, ResponseDiscEject> resData)
		{
			// Only media names present in both reqData and resData are kept, and request entries
			// without a matching response are silently dropped. Clearing first lets repeated setup
			// calls replace the table without Add throwing on duplicate keys.
			this.mediaDicNDrive.Clear();

			foreach (var req in reqData)
			{
				if (resData.ContainsKey(req.Key) == true)
				{
					ResponseDiscEject res = resData[req.Key];
					this.mediaDicNDrive.Add(req.Key, new Tuple<RequestDiscEject, ResponseDiscEject>(req.Value, res));
				}
			}

			this.ejectJudgeDic = new Dictionary<string, JudgeStore>();

			// Task.Delay(0) returns an already completed task, so the method finishes
			// synchronously.
			await Task.Delay(0);
		}

		public async Task SetupNDriveTestkit(Dictionary<string, RequestDiscEject> reqData, Dictionary<string, ResponseDiscEject> resData)
		{
			this.mediaDicNDriveTestkit.Clear();

			foreach (var req in reqData)
			{
				if (resData.ContainsKey(req.Key) == true)
				{
					ResponseDiscEject res = resData[req.Key];
					this.mediaDicNDriveTestkit.Add(req.Key, new Tuple<RequestDiscEject, ResponseDiscEject>(req.Value, res));
				}
			}

			this.ejectJudgeDic = new Dictionary<string, JudgeStore>();

			await Task.Delay(0);
		}

		public async Task SetupTDrive(Dictionary<string, RequestDiscEject> reqData, Dictionary<string, ResponseDiscEject> resData)
		{
			this.mediaDicTDrive.Clear();

			foreach (var req in reqData)
			{
				if (resData.ContainsKey(req.Key) == true)
				{
					ResponseDiscEject res = resData[req.Key];
					this.mediaDicTDrive.Add(req.Key, new Tuple<RequestDiscEject, ResponseDiscEject>(req.Value, res));
				}
			}

			this.ejectJudgeDic = new Dictionary<string, JudgeStore>();

			await Task.Delay(0);
		}

		public async Task RequestAndResponse(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseData> resData)
		{
			// Runs in the finally block, so data-log entries are stored whether the sequence
			// passes or throws. For a response key "Media1", the key name becomes "DiscEject
			// Media1 StopTime".
			Action initTest = () =>
			{
				foreach (var dataLogItem in this.dataLogDic)
				{
					DriveFtDataLog.StoreProcess param = new DriveFtDataLog.StoreProcess();
					param.KeyName = $"{this.GetType().Name} {resData.Keys.First()} {dataLogItem.Value[0]}";
					param.KeyType = dataLogItem.Value[1];
					param.Value = dataLogItem.Value[2];
					DriveFtDataLog.Instance.Store(param);
				}
			};

			try
			{
				JigLogManager.Instance.SetInfoAsync($"$$$$$ Drive Type : {this.DriveTypeString}({JigStoreCmdResponse.Diag.ModelType.Data})");

				Dictionary<string, Tuple<RequestDiscEject, ResponseDiscEject>> mediaDic = null;
				if (this.IsNDrive == true)
				{
					// N drives choose between the two N tables by IsCex, and every other drive
					// type uses the T table.
					mediaDic = (this.IsCex == true) ?
						this.mediaDicNDrive :
						this.mediaDicNDriveTestkit;
				}
				else
				{
					mediaDic = this.mediaDicTDrive;
				}

				string mediaName = reqData.Keys.First();
				// Throws KeyNotFoundException if the matching Setup call did not pair this media
				// name. The catch below wraps that exception like any other.
				RequestDiscEject mediaReq = mediaDic[mediaName].Item1;
				ResponseDiscEject mediaRes = mediaDic[mediaName].Item2;

				//Command error message
				List<(string rule, string value)> errmsg = new List<(string rule, string value)>();

				// It is judgeBDSL item to operate NG Dialog box. Because of operation logic decision.
				bool retryResult;

				#region Command Sequence and judgment

				JigLogManager.Instance.SetInfoAsync($"Loader Mode : {JigConfigSetting.IsLoaderMode}");
				#region Pumpkin LoaderMode

				if (JigConfigSetting.IsPumpkinMode == true)
				{
					// VU Init
					await VuInitCmd();

					// Read10 Move Inner OPT
					await Read10MoveInnerOpt();

					// Disc Stop
					await DiscStop();

					// A true result means the stop time was outside its limits. errmsg then holds
					// the spec line that is copied into the NG dialog exception.
					retryResult = await DiscStopTime(mediaRes, errmsg);
					if (retryResult == true)
					{
						//Need NG Dialog message
						FormatException fe = new FormatException("FAIL DiscStopTime");
						JigCustomException jfe = new JigCustomException(fe, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
						jfe.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
						foreach (var item in errmsg)
						{
							jfe.AddNgDialogIndividualMessage(item.rule, item.value, true);
						}
						throw jfe;
					}

					// Chuck Open
					await DiscEjectCmd();

					// Pumpkin mode ends here, after the eject. It skips reduced voltage,
					// eject-time measurement and the PLC request, so no eject judgment is stored,
					// and DiscEjectLoaderJudge also returns early in this mode.
					return;
				}
				#endregion

				#region Fast TestKit LoaderMode
				// VU Init
				await VuInitCmd();

				// Read10 Move Inner OPT
				await Read10MoveInnerOpt();

				// Disc Stop
				await DiscStop();

				retryResult = await DiscStopTime(mediaRes, errmsg);
				if (retryResult == true)
				{
					//Need NG Dialog message
					FormatException fe = new FormatException("FAIL DiscStopTime");
					JigCustomException jfe = new JigCustomException(fe, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
					jfe.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
					foreach (var item in errmsg)
					{
						jfe.AddNgDialogIndividualMessage(item.rule, item.value, true);
					}
					throw jfe;
				}

				// Reduced Voltage Mode
				await ReducedVoltageMode(mediaReq);

				// Chuck Open
				await DiscEjectCmd();

				// Get Eject Timer
				await GetEjectTimer(mediaRes, mediaName);

				if(JigFactoryIni.LineSettings.AutoProductLine == true)
				{
					await RequestPlcDiscOut(mediaName);
				}

				#endregion

				#endregion
			}
			catch (Exception ex)
			{
				// Every exception is wrapped in a new JigCustomException, including the
				// JigCustomException thrown above for a failed stop time.
				throw new JigCustomException(ex);
			}
			finally
			{
				initTest();
			}
		}

		/// <summary>
		/// DiscRemoval Wait.
		/// </summary>
		public async Task WaitDiscRemoval(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseData> resData)
		{
			try
			{
				// The token lets the task monitor cancel the polling loop. Cancellation surfaces
				// from ThrowIfCancellationRequested at the start of the next poll, and the catch
				// below wraps it.
				CancellationTokenSource cts = new CancellationTokenSource();

				Task discRemovalTask = Task.Run(async () =>
				{
					while (true)
					{
						cts.Token.ThrowIfCancellationRequested();
						// Get Disc Flags
						GetLoadingData discFlagCheck = new GetLoadingData();
						GetLoadingData.RequestData cdbReq = discFlagCheck.GetRequestCdbData
							(
							GetLoadingData.EjectTimeType.EjectMotorDriveTime,
							8u
							);
						DiagIf.DriveAtapiCommandRequestData diagReq = this.CdbRequestToDiagRequest(cdbReq);
						DiagIf.DriveAtapiCommandResponseData diagRes = await DiagIf.TransportDriveAtapiCommand(diagReq);
						GetLoadingData.ResponseData cdbRes = discFlagCheck.ExtractResponseCdbData(diagRes.TransferData);

						// Bits 7, 6 and 5 of the first flag byte are disc-out, disc-in and chuck
						// switches. For example, 0xA0 gives 1 / 0 / 1, so the loop keeps polling.
						byte discOutSW = (byte)((cdbRes.Flags.ResultData.First() >> 7) & 0x1);
						byte discInSW = (byte)((cdbRes.Flags.ResultData.First() >> 6) & 0x1);
						byte chuckSW = (byte)((cdbRes.Flags.ResultData.First() >> 5) & 0x1);
						string message = $"Disc Flags: DiscOutSW {discOutSW} / DiscIn SW {discInSW} / Chuck SW {chuckSW} [SPEC 0 / 0 / 0 ]";
						if ((discOutSW == 0) && (discInSW == 0) && (chuckSW == 0))
						{
							JigLogManager.Instance.SetInfoAsync($"OK {message}");
							break;
						}
						else
						{
							JigLogManager.Instance.SetInfoAsync($"Retry {message}");
							// The drive is polled once per second until all three switches read 0.
							// There is no time limit, so only cancellation or a command exception
							// ends the wait otherwise.
							await Task.Delay(1000);
						}
					}
				}, cts.Token);

				// The dialog opens after the polling task has started and is closed in finally,
				// whether the disc is removed, the wait is cancelled or an error occurs.
				JigForm.Instance.OpenAutoDialog("Please remove disc.", "", MessageBoxIcon.None, default);
				await JigTaskMonitor.AddTaskCancelToken(discRemovalTask, cts, this.GetType().FullName, nameof(WaitDiscRemoval));
				await discRemovalTask;
			}
			catch (Exception ex)
			{
				throw new JigCustomException(ex);
			}
			finally
			{
				JigForm.Instance.CloseAutoDialog();
			}
		}

		/// <summary>
		/// Drive Eject Judgement(After Drive changing).
		/// </summary>
		public async Task DiscEjectLoaderJudge(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseData> resData)
		{
			if (JigConfigSetting.IsPumpkinMode == true)
			{
				JigLogManager.Instance.SetInfoAsync($"No judgement in pumpkin mode.");
				return;
			}

			try
			{
				// Only the first stored result is judged and removed per call. Each call therefore
				// consumes one media's eject measurement, and an empty table only logs a warning.
				if (this.ejectJudgeDic.Count > 0)
				{
					var judgeStore = this.ejectJudgeDic.First();
					var mediaName = judgeStore.Key;
					var isJudgeError = judgeStore.Value.IsError;
					var judgeMessage = judgeStore.Value.Message;
					(string rule, string value) judgeSpecMessage = judgeStore.Value.Spec;
					this.ejectJudgeDic.Remove(judgeStore.Key);

					DriveCmdLog.Instance.WriteJobTag($"DiscEjectLoader {mediaName}");
					DriveCmdLog.Instance.Write(judgeMessage);

					// The NG dialog uses the spec line stored by GetEjectTimer. The exception is
					// then wrapped again by the catch below.
					if (isJudgeError == true)
					{
						judgeMessage = $"NG {judgeMessage}";
						JigLogManager.Instance.SetErrorAsync(judgeMessage);
						FormatException fe = new FormatException(judgeMessage);
						JigCustomException jfe = new JigCustomException(fe, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
						jfe.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
						jfe.AddNgDialogIndividualMessage(judgeSpecMessage.rule, judgeSpecMessage.value, true);
						throw jfe;
					}
				}
				else
				{
					JigLogManager.Instance.SetWarnAsync($"No judgement of eject time.");
				}

				await Task.Delay(0);
			}
			catch (Exception ex)
			{
				throw new JigCustomException(ex);
			}
		}

		/// <summary>
		/// DiscEjectLoader startup. StartUp SenseLog clear.
		/// </summary>
		public async Task StartUpSenseLogClear(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseData> resData)
		{
			try
			{
				DriveSenseLog.Instance.StartUpClear();

				await Task.Delay(0);
			}
			catch (Exception ex)
			{
				throw new JigCustomException(ex);
			}
		}


		/// <summary>
		/// VU Init command.
		/// </summary>
		private async Task VuInitCmd()
		{
			JigLogManager.Instance.SetInfoAsync($"VU Command receiving permit.");
			VuInit cmdWiring = new VuInit();
			// Two VU init CDBs are sent in order, First and then Second. Their responses are not
			// examined, so only a transport exception would stop the sequence.
			VuInit.RequestData cdbWiringReq = cmdWiring.GetRequestCdbData(VuInit.CdbName.First);
			DiagIf.DriveAtapiCommandRequestData diagWiringReq = this.CdbRequestToDiagRequest(cdbWiringReq);
			await DiagIf.TransportDriveAtapiCommand(diagWiringReq);

			VuInit.RequestData cdbUnlockInit = cmdWiring.GetRequestCdbData(VuInit.CdbName.Second);
			DiagIf.DriveAtapiCommandRequestData diagUnlockInit = this.CdbRequestToDiagRequest(cdbUnlockInit);
			await DiagIf.TransportDriveAtapiCommand(diagUnlockInit);
		}

		/// <summary>
		/// Read10(LBA0 Move OPT) command.
		/// </summary>
		private async Task Read10MoveInnerOpt()
		{
			JigLogManager.Instance.SetInfoAsync($"LBA0 Read10 Move Inner OPT.");
			Read moveInner = new Read();
			Read.RequestData reqData = new Read.RequestData();
			// A zeroed four-byte array is LBA 0, and { 0x00, 0x20 } is a big-endian transfer
			// length of 32 blocks. The read is sent only for its effect on the drive, and its data
			// is ignored.
			reqData.LogicalBlockAddress = new byte[4]; // LBA 0
			reqData.TransferLength = new byte[2] { 0x00, 0x20 }; // 32 Blocks
			Read.RequestData cdbReadReq = moveInner.GetRequestCdbData(reqData);

			DiagIf.DriveAtapiCommandRequestData diagReadReq = this.CdbRequestToDiagRequest(cdbReadReq);
			await DiagIf.TransportDriveAtapiCommand(diagReadReq);
		}

		/// <summary>
		/// Disc Operation(Stop).
		/// </summary>
		private async Task DiscStop()
		{
			JigLogManager.Instance.SetInfoAsync($"Disc Stop.");
			DiscOperation disc = new DiscOperation();
			DiscOperation.RequestData cdbReq = new DiscOperation.RequestData { Operation = disc.Stop };
			cdbReq = disc.GetRequestCdbData(cdbReq);
			DiagIf.DriveAtapiCommandRequestData diagReq = this.CdbRequestToDiagRequest(cdbReq);
			await DiagIf.TransportDriveAtapiCommand(diagReq);
		}

		/// <summary>
		/// Check DiscStopTime.
		/// </summary>
		private async Task<bool> DiscStopTime(ResponseDiscEject mediaRes, List<(string rule, string value)> errmsg)
		{
			const string value = "DiscStopTime";
			bool retryResult = false;
			JigLogManager.Instance.SetInfoAsync($"Disc Stop Time.");
			GetDiscStopTime dstCmd = new GetDiscStopTime();
			GetDiscStopTime.RequestData cdbDstReq = dstCmd.GetRequestCdbData();
			DiagIf.DriveAtapiCommandRequestData diagDstReq = this.CdbRequestToDiagRequest(cdbDstReq);
			DiagIf.DriveAtapiCommandResponseData diagDstRes = await DiagIf.TransportDriveAtapiCommand(diagDstReq);
			GetDiscStopTime.ResponseData cdbDstRes = dstCmd.ExtractResponseCdbData(diagDstRes.TransferData);
			// The four result bytes are combined big-endian into milliseconds. For example, 00 00
			// 05 DC gives 1500 ms.
			uint stopTime = ((((((uint)cdbDstRes.StopTimeData.ResultData[0] << 8) | cdbDstRes.StopTimeData.ResultData[1]) << 8) | cdbDstRes.StopTimeData.ResultData[2]) << 8) | cdbDstRes.StopTimeData.ResultData[3];

			// An empty limit skips that bound, so with both limits empty the result always passes.
			// A non-numeric limit makes uint.Parse throw.
			if (!string.IsNullOrEmpty(mediaRes.DiscStopTimeMin))
			{
				uint stopMin = uint.Parse(mediaRes.DiscStopTimeMin);
				if (stopTime < stopMin)
				{
					retryResult = true;
				}
			}
			if (!string.IsNullOrEmpty(mediaRes.DiscStopTimeMax))
			{
				uint stopMax = uint.Parse(mediaRes.DiscStopTimeMax);
				if (stopTime > stopMax)
				{
					retryResult = true;
				}
			}
			string message = $"{value} {stopTime}ms [SPEC: Min {mediaRes.DiscStopTimeMin}ms Max {mediaRes.DiscStopTimeMax}ms]";
			// The value is recorded for the data log whether the check passes or fails.
			this.dataLogDic[DataLogKey.StopTime][2] = stopTime.ToString();
			if (retryResult == true)
			{
				(string, string) specMessage = JigNgDialogMsgMaker.Common.SpecJudge(value, $"{stopTime}ms", $"Min {mediaRes.DiscStopTimeMin}ms / Max {mediaRes.DiscStopTimeMax}ms");
				// The spec line is appended only on failure, so callers find errmsg empty after a
				// pass.
				errmsg.Add(specMessage);
				JigLogManager.Instance.SetErrorAsync($"NG {message}");
			}
			else
			{
				JigLogManager.Instance.SetInfoAsync($"OK {message}");
			}

			return retryResult;
		}

		/// <summary>
		/// Reduced Voltage Mode operation.
		/// </summary>
		private async Task ReducedVoltageMode(RequestDiscEject mediaReq)
		{
			JigLogManager.Instance.SetInfoAsync($"Reduced Voltage Mode : {mediaReq.ElectricDecreaseRate}%");
			ReducedVoltageMode decMode = new ReducedVoltageMode();
			// byte.Parse throws if the rate is not a whole number from 0 to 255, and the eject is
			// then never sent.
			byte byPercentage = byte.Parse(mediaReq.ElectricDecreaseRate); // Format Conversion string to byte...
			ReducedVoltageMode.RequestData cdbRvmReq = decMode.GetRequestCdbData(byPercentage);
			DiagIf.DriveAtapiCommandRequestData diagRvmReq = this.CdbRequestToDiagRequest(cdbRvmReq);
			await DiagIf.TransportDriveAtapiCommand(diagRvmReq);
		}

		/// <summary>
		/// Chuck Open operation.
		/// </summary>
		private async Task DiscEjectCmd()
		{
			JigLogManager.Instance.SetInfoAsync($"Disc Eject.");
			DiscOperation disc = new DiscOperation();
			DiscOperation.RequestData cdbReq = new DiscOperation.RequestData { Operation = disc.Eject };
			cdbReq = disc.GetRequestCdbData(cdbReq);
			DiagIf.DriveAtapiCommandRequestData diagReq = this.CdbRequestToDiagRequest(cdbReq);
			await DiagIf.TransportDriveAtapiCommand(diagReq);
		}

		/// <summary>
		/// Get Eject time.
		/// </summary>
		private async Task GetEjectTimer(ResponseDiscEject mediaRes, string mediaName)
		{
			bool testResult = false;
			string message = string.Empty;
			JigLogManager.Instance.SetInfoAsync($"Disc Eject Time.");
			GetLoadingData ejtCmd = new GetLoadingData();
			GetLoadingData.RequestData cdbEjtReq = ejtCmd.GetRequestCdbData
				(
				GetLoadingData.EjectTimeType.EjectMotorDriveTime,
				8u
				);
			DiagIf.DriveAtapiCommandRequestData diagEjtReq = this.CdbRequestToDiagRequest(cdbEjtReq);
			DiagIf.DriveAtapiCommandResponseData diagEjtRes = await DiagIf.TransportDriveAtapiCommand(diagEjtReq);
			GetLoadingData.ResponseData cdbEjtRes = ejtCmd.ExtractResponseCdbData(diagEjtRes.TransferData);
			// Two big-endian bytes count in 10 ms units. For example, 01 2C is 300, which gives
			// 3000 ms.
			uint ejectTime = ((uint)cdbEjtRes.EjectTime.ResultData[0] << 8 | cdbEjtRes.EjectTime.ResultData[1]) * 10;

			// As with the stop time, an empty limit disables that bound. Unlike DiscStopTime, a
			// failure here is only logged and stored, not returned.
			if (!string.IsNullOrEmpty(mediaRes.EjectTimeMin))
			{
				uint stopMin = uint.Parse(mediaRes.EjectTimeMin);
				if (ejectTime < stopMin)
				{
					testResult = true;
				}
			}
			if (!string.IsNullOrEmpty(mediaRes.EjectTimeMax))
			{
				uint stopMax = uint.Parse(mediaRes.EjectTimeMax);
				if (ejectTime > stopMax)
				{
					testResult = true;
				}
			}

			string value = "EjectTime";
			message = $"{value} {ejectTime}ms [SPEC: Min {mediaRes.EjectTimeMin}ms Max {mediaRes.EjectTimeMax}ms]";
			this.dataLogDic[DataLogKey.EjectTime][2] = ejectTime.ToString();
			if (testResult == true)
			{
				message = $"NG {message}";
				JigLogManager.Instance.SetErrorAsync(message);
			}
			else
			{
				message = $"OK {message}";
				JigLogManager.Instance.SetInfoAsync(message);
			}
			// The spec line is built for both pass and fail, so DiscEjectLoaderJudge always has
			// one to show.
			var specMessage = JigNgDialogMsgMaker.Common.SpecJudge(value, $"{ejectTime}ms", $"Min {mediaRes.EjectTimeMin}ms / Max {mediaRes.EjectTimeMax}ms");
			// Dictionary.Add throws if a result for the same media name is still pending, that is,
			// if it was not consumed by DiscEjectLoaderJudge or cleared by a Setup call.
			this.ejectJudgeDic.Add(mediaName, new JudgeStore(testResult, message, specMessage));
		}

		/// <summary>
		/// Immutable record of one eject-time judgment: whether it failed, the OK/NG log line and
		/// the spec pair for the NG dialog.
		/// </summary>
		private struct JudgeStore
		{
			/// <summary>
			/// Chaining to this() zero-initializes the struct so that its auto-properties can be
			/// assigned in the constructor.
			/// </summary>
			public JudgeStore(bool isError, string message, (string rule, string value) spec) : this()
			{
				this.IsError = isError;
				this.Message = message;
				this.Spec = spec;
			}

			public bool IsError { get; private set; }
			public string Message { get; private set; }
			public (string rule, string value) Spec { get; private set; }
		}
	}
}
