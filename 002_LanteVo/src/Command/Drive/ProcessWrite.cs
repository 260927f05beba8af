/*
 * Writes a process ID byte into the drive's buffer for one named process step. Setup stores a
 * dictionary of per-step address and ID in a field that RequestAndResponse reads. Unless Setup has
 * run, that dictionary is empty and every step fails as having no setting value. For steps whose
 * name contains "FT", the drive is first polled with Test Unit Ready until it stops reporting the
 * waiting sense code, and the tray is then ejected before the WriteBuffer command is sent. A
 * pass/fail record goes to both data logs on every exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanteVo.Command.Cdb;
using LanteVo.Command.Diag;
using LanteVo.Common;
using LanteVo.Common.Log;

namespace LanteVo.Command.Drive
{
    internal class ProcessWrite : DriveBase
    {
        /// <summary>
        /// Only these three step names are accepted for writing, and each must also be a key of the
        /// Setup dictionary.
        /// </summary>
        private const string ElectricityEndBD = "ElectricityEnd_BD";
        private const string FT1End = "FT1End";
        private const string FT2End = "FT2End";
        private const string RequestKeyName = "Process";
        private const int TestUnitReadyInterval = 1000;
        /// <summary>
        /// Limit in ms on how long Test Unit Ready may keep returning the waiting sense data,
        /// measured from the first poll.
        /// </summary>
        private const int ReadTimeout = 60000;

        /// <summary>
        /// Three-byte parameter length 0x000001, so WriteBuffer sends one byte of data.
        /// </summary>
        private readonly byte[] parameterLen = { 0x00, 0x00, 0x01 };
        private Dictionary<string, JigJsonDrive.RequestProcessWrite> processIdDictionary = new Dictionary<string, JigJsonDrive.RequestProcessWrite>();

        public ProcessWrite(DiagCommand diagCommand) : base(diagCommand)
        {
        }

        public async Task Setup(Dictionary<string, JigJsonDrive.RequestProcessWrite> reqData, Dictionary<string, JigJsonDrive.ResponseData> resData)
        {
            var className = GetType().Name;
            var methodName = "Setup";
            JigLogManager.Instance.SetInfoAsync($"{className}.{methodName} Start");

            // Keeps a reference to the caller's dictionary for the next RequestAndResponse call.
            processIdDictionary = reqData;
            await Task.Delay(0);
        }

        public async Task RequestAndResponse(Dictionary<string, JigJsonDrive.RequestData> reqData, Dictionary<string, JigJsonDrive.ResponseData> resData)
        {
            var className = GetType().Name;
            var methodName = "RequestAndResponse";
            JigLogManager.Instance.SetInfoAsync($"{className}.{methodName} Start");

            // KeyName gets the step name appended once the step is validated; a failure before
            // that point logs under "ProcessWrite_" alone.
            var processWriteDataLog = new DriveDataLog.StoreProcess
            {
                KeyName = "ProcessWrite_",
                KeyType = "[N/A]",
                Value = "OK",
            };

            var processWriteFtDataLog = new DriveFtDataLog.StoreProcess
            {
                KeyName = "ProcessWrite_",
                KeyType = "[N/A]",
                Value = "OK",
            };

            try
            {
                // -------------------------------------------------------------
                // メイン処理
                var stopwatch = new Stopwatch();
                double elapsedTime = 0;

                // Only the first Spec entry names the step, such as "FT1End", which also selects
                // the FT polling path; an empty Spec makes First throw into the catch.
                var reqProcess = reqData[RequestKeyName].Spec.First();
                if (reqProcess.Contains("FT"))
                {
                    // The source is passed to Task.Run and registered with JigTaskMonitor, so the
                    // polling can be cancelled from outside; each pass of the loop checks the
                    // token.
                    var cancelTokenSource = new CancellationTokenSource();
                    var cancellationToken = cancelTokenSource.Token;
                    cancellationToken.ThrowIfCancellationRequested();

                    // -------------------------------------------------------------
                    // ローカル関数
                    async Task TestUnitReady()
                    {
                        (uint? senseKey, uint? asc, uint? ascq) specSenseData = ((uint?)0x02, (uint?)0x04, (uint?)0x01);
                        stopwatch.Restart();
                        while (true)
                        {
                            // The stopwatch runs from the first poll, so elapsedTime covers both
                            // the commands and the one-second delays between polls.
                            var token = cancelTokenSource.Token;
                            token.ThrowIfCancellationRequested();
                            var cdbData = new TestUnitReady().GetRequestCdbData();
                            var requst = CdbRequestToDiagRequest(cdbData);
                            var response = await DiagIf.TransportDriveAtapiCommand(requst, new JigJsonDiag.ResponseData { Judge = "finished|error" });
                            // A reply matching 02/04/01 means keep waiting: after the timeout
                            // check, the loop waits a second and polls again. Any other reply ends
                            // the polling.
                            if ((response.SenseKey, response.Asc, response.Ascq) == specSenseData)
                            {
                                elapsedTime = stopwatch.Elapsed.TotalMilliseconds;

                                // スタックデータチェック
                                if (elapsedTime > ReadTimeout)
                                {
                                    try
                                    {
                                        throw new TimeoutException();
                                    }
                                    catch (Exception error)
                                    {
                                        var customError = new JigCustomException(error, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandRetryTimeoutNg);
                                        var assemblyName = JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand));
                                        customError.AddCommandName(assemblyName);

                                        customError.AddNgDialogIndividualMessage(
                                            JigNgDialogMsgMaker.Drive.CdbCommandName.Item1,
                                            JigNgDialogMsgMaker.Drive.CdbCommandName.Item2,
                                            true);

                                        var timeout = JigNgDialogMsgMaker.Common.Timeout.Milliseconds($"{ReadTimeout}");
                                        customError.AddNgDialogIndividualMessage(timeout.Item1, timeout.Item2, true);

                                        var senseCode = JigNgDialogMsgMaker.Drive.SenseCode((response.SenseKey, response.Asc, response.Ascq), specSenseData);
                                        customError.AddNgDialogIndividualMessage(senseCode.Item1, senseCode.Item2, true);

                                        throw customError;
                                    }
                                }

                                await Task.Delay(1000);
                                continue;
                            }
                            break;
                        }
                    }

                    JigLogManager.Instance.SetInfoAsync("Test Unit Ready Start");
                    var task = Task.Run(TestUnitReady, cancelTokenSource.Token);
                    // Registered before awaiting, so the monitor holds the token source while the
                    // polling runs; await task then rethrows a timeout or cancellation raised in
                    // the loop.
                    await JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource, GetType().FullName, "RequestAndResponse", true);
                    await task;

                    // トレイイジェクト
                    var discOperation = new DiscOperation();
                    var getVersionRequest = new DiscOperation.RequestData()
                    {
                        Operation = discOperation.Eject,
                    };
                    // The eject is sent only on the FT path, after polling has ended, and its
                    // response is not checked.
                    getVersionRequest = discOperation.GetRequestCdbData(getVersionRequest);
                    var diagRequest = CdbRequestToDiagRequest(getVersionRequest);
                    await DiagIf.TransportDriveAtapiCommand(diagRequest);
                }

                var check1 = false;
                var address = string.Empty;
                var id = string.Empty;
                // The step is accepted only if it is a Setup key and one of the three names;
                // otherwise the FormatException below names the missing key.
                if (processIdDictionary.ContainsKey(reqProcess))
                {
                    if (reqProcess.Equals(ElectricityEndBD))
                    {
                        check1 = true;
                    }
                    else if (reqProcess.Equals(FT1End))
                    {
                        check1 = true;
                    }
                    else if (reqProcess.Equals(FT2End))
                    {
                        check1 = true;
                    }
                }

                if (check1)
                {
                    processWriteDataLog.KeyName += reqProcess;
                    processWriteFtDataLog.KeyName += reqProcess;
                    address = processIdDictionary[reqProcess].Address;
                    id = processIdDictionary[reqProcess].Id;
                    JigLogManager.Instance.SetInfoAsync($"Write Process ID : [{reqProcess}][{address}/{id}]");
                }
                else
                {
                    throw new FormatException($"There is no setting value. key name : \"{reqProcess}\"");
                }

                var writeBuffer = new WriteBuffer();
                // Mode and BufferId are the same as ProcessCheck's ReadBuff, which reads offset
                // 0x000028. Here the offset comes from the address string and the single data byte
                // from id, both written as hex.
                var writeBufferData = new WriteBuffer.RequestData
                {
                    Mode = 0x02,
                    BufferId = 0x80,
                    BufferOffset = address.HexChange2Byte(),
                    ParameterLen = parameterLen,
                    TransferData = id.HexChange2Byte()
                };

                writeBufferData = writeBuffer.GetRequestCdbData(writeBufferData);
                var diagWriteBufferRequestData = CdbRequestToDiagRequest(writeBufferData);
                await DiagIf.TransportDriveAtapiCommand(diagWriteBufferRequestData);
            }
            catch (Exception error)
            {
                // Marks both records NG before finally stores them; any failure, including an
                // unknown step or a polling timeout, is rethrown wrapped.
                processWriteDataLog.Value = "NG";
                processWriteFtDataLog.Value = "NG";
                JigRetryHolder.Instance.UpdateAllRetry(); // リトライ発生状態を更新
                throw new JigCustomException(error);
            }
            finally
            {
                // Stored on success and failure alike, with Value "OK" unless the catch changed
                // it.
                DriveDataLog.Instance.Store(processWriteDataLog);
                DriveFtDataLog.Instance.Store(processWriteFtDataLog);
            }
        }
    }
}
