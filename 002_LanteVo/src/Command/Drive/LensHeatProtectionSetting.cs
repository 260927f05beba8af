/*
 * Waits for the drive to leave the SCSI not-ready "becoming ready" state, then writes the
 * requested VEP data at the requested address with a WRITE BUFFER CDB. RequestAndResponse takes
 * the first request entry and polls TestUnitReady once a second on a background task registered
 * with JigTaskMonitor. Only after that task finishes does it build the WriteBuffer request, turn
 * it into a diag request with CdbRequestToDiagRequest, and send it through DiagIf. Any exception,
 * including the poll timeout, surfaces through the awaited task and is rethrown wrapped in a
 * JigCustomException.
 */
using LanteVo.Common;
using LanteVo.Common.Log;
using LanteVo.Command.Cdb;
using LanteVo.Command;
using LanteVo.Command.Diag.Interface;
using static LanteVo.Common.JigJsonDrive;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanteVo.Command.Diag;

namespace LanteVo.Command.Drive
{
    /// <summary>
    /// Lens Heat Protection Settingを行う
    /// </summary>
    internal class LensHeatProtectionSetting : DriveBase
    {
        public LensHeatProtectionSetting(DiagCommand diagCommand) : base(diagCommand)
        {
        }

        /// <summary>
        /// Three-byte length field holding the value 1. Each read of the property returns a new
        /// array.
        /// </summary>
        private byte[] WriteBufDataLen { get { return new byte[] { 0x00, 0x00, 0x01 }; } }

        /// <summary>
        /// CDBコマンド実行のタイムアウト値
        /// </summary>
        private int ReadTimeout { get { return 60 * 1000; } }

        public async Task RequestAndResponse(Dictionary<string, RequestLensHeatProtectionSetting> reqData, Dictionary<string, ResponseData> resData)
        {
            var thisClassName = this.GetType().Name;
            var currentMethodName = nameof(LensHeatProtectionSetting.RequestAndResponse);
            JigLogManager.Instance.SetDebugAsync(thisClassName + "." + currentMethodName + " Start");

            try
            {
                // Only the first dictionary entry is used. An empty dictionary makes First throw,
                // and the catch below wraps that exception.
                var req = reqData.First().Value;

                var stopwatch = new Stopwatch();  //経過時間計測用
                var elapsedTime = 0d;   //経過時間（ミリ）

                var cancelTokenSource = new CancellationTokenSource();
                var token = cancelTokenSource.Token;
                token.ThrowIfCancellationRequested();

                JigLogManager.Instance.SetInfoAsync($"Test Unit Ready Issue.");

                // Polling stops on any sense triple other than sense key 2, ASC 0x04, ASCQ 1 (not
                // ready, becoming ready), so both a ready drive and a different error let the
                // write go ahead. The stopwatch starts on the first pass, and the elapsed check
                // runs only after a not-ready reply. With the 60000 ms limit the drive therefore
                // gets about 61 polls, one second apart, before the timeout.
                var task = Task.Run(async () =>
                {
                    //1秒ごとに発行する
                    while (true)
                    {
                        //経過時間を計測（開始）
                        if (!stopwatch.IsRunning) stopwatch.Start();

                        token.ThrowIfCancellationRequested();
                        var response = await this.TestUnitReady();
                        var responseVal = (response.SenseKey, response.Asc, response.Ascq);
                        var expectedVal = (2U, 0x04U, 1U);
                        if (responseVal != expectedVal)
                        {
                            break;
                        }

                        //経過時間の計算（終了）
                        elapsedTime = stopwatch.Elapsed.TotalMilliseconds;

                        //タイムアウトなので例外
                        if (elapsedTime > this.ReadTimeout)
                        {
                            try
                            {
                                throw new TimeoutException();
                            }
                            catch (Exception exception)
                            {
                                // The timeout is tagged as a CDB command-retry timeout. For the NG
                                // dialog it carries the command name, the timeout in milliseconds,
                                // and the last and expected sense values.
                                var customException = new JigCustomException(exception, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandRetryTimeoutNg);
                                customException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                                customException.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                                var time = JigNgDialogMsgMaker.Common.Timeout.Milliseconds(this.ReadTimeout.ToString());
                                customException.AddNgDialogIndividualMessage(time.Item1, time.Item2, true);
                                var senseCode = JigNgDialogMsgMaker.Drive.SenseCode(responseVal, expectedVal);
                                customException.AddNgDialogIndividualMessage(senseCode.Item1, senseCode.Item2, true);
                                throw customException;
                            }
                        }

                        //ドライブ側が処理を完了できるように1秒待つ
                        await Task.Delay(1000);
                    }
                }, cancelTokenSource.Token);

                await JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource, this.GetType().FullName, nameof(RequestAndResponse));

                // Awaiting here makes the write wait for readiness, and it rethrows a timeout or
                // cancellation from the loop into the catch below.
                await task;

                var cdb = new WriteBuffer();

                // The address hex text is left-padded to six digits, so "1A3" becomes "0001A3"
                // before conversion to the offset bytes. Buffer ID 128 is the value
                // LoaderModeDiffCheck names as its VEEPROM buffer ID.
                var request = new WriteBuffer.RequestData()
                {
                    Mode = 2,
                    BufferId = 128,
                    BufferOffset = JigExtensions.HexChange2Byte(req.VepAddress.PadLeft(6, '0')),
                    ParameterLen = WriteBufDataLen,
                    TransferData = JigExtensions.HexChange2Byte(req.VepData)
                };

                request = cdb.GetRequestCdbData(request);

                var reqData2 = CdbRequestToDiagRequest(request);

                await DiagIf.TransportDriveAtapiCommand(reqData2);
            }
            catch (Exception ex)
            {

                throw new JigCustomException(ex);
            }
        }
    }
}
