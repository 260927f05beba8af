/*
 * Reads three VOP values from a drive over the diag interface (BD EX2, DVD and BD SL) and checks
 * each against the min and max limits given in resData. RequestAndResponse runs three stages in
 * order. First, a Test Unit Ready poll retries on one sense code for up to TimeOut milliseconds.
 * Second come two VU Init commands. Third, a GetViop command runs, and its result bytes must equal
 * ResultOk before the three readings are decoded. Each reading is saved to the drive response
 * store and to dataLogDic. AddDataLogData writes dataLogDic to both drive data logs in finally, so
 * readings gathered before a failure are still logged. All out-of-spec readings are collected and
 * raised together in one exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LanteVo.Command.Cdb;
using LanteVo.Command.Diag.Interface;
using LanteVo.Common;
using LanteVo.Common.Log;
using static LanteVo.Command.Diag.Interface.DiagIf;
using static LanteVo.Common.JigJsonDrive;
using static LanteVo.Common.JigNgDialogMsgMaker.Common;
using static LanteVo.Common.JigNgDialogMsgMaker.Drive;
using static LanteVo.Common.JigStoreCmdResponse.Drive;

namespace LanteVo.Command.Drive
{
    class VopCheck : DriveBase
    {
        /// <summary>
        /// Milliseconds. Used both as the bound of the Test Unit Ready retry loop and as the
        /// timeout value shown in the NG dialog.
        /// </summary>
        private const int TimeOut = 60000;
        /// <summary>
        /// The three VOP keys index resData directly; a missing key throws KeyNotFoundException,
        /// which the outer catch wraps.
        /// </summary>
        private const string BdEx2Vop = "BD_EX2_VOP";
        private const string DvdVop = "DVD_VOP";
        private const string BdSlVop = "BD_SL_VOP";

        enum DataLogKey
        {
            VopBdEx2,
            VopDvd,
            VopBdSl,
        }

        /// <summary>
        /// Each array holds the log key name at index 0, the value type at index 1 and the measured
        /// value at index 2. Only index 2 changes, and as an instance field it survives between
        /// calls on the same object.
        /// </summary>
        Dictionary<DataLogKey, string[]> dataLogDic = new Dictionary<DataLogKey, string[]>
        {
            { DataLogKey.VopBdEx2, new string[] { "VIOP(BDEX2)", "[dec]", "-" } },
            { DataLogKey.VopDvd, new string[] { "VIOP(DVD)", "[dec]", "-" } },
            { DataLogKey.VopBdSl, new string[] { "VIOP(BDSL)", "[dec]", "-" } }
        };

        public VopCheck(DiagCommand diagCommand) : base(diagCommand) { }

        /// <summary>
        /// Any stage that throws stops the later stages. Every exception leaves through the outer
        /// catch, and the data log is written in finally regardless.
        /// </summary>
        public async Task RequestAndResponse(Dictionary<string, JigJsonDrive.RequestData> reqData, Dictionary<string, ResponseVopCheck> resData)
        {

            try
            {
                // errorMessage builds the concatenated exception text, while errmsg holds
                // summary/detail pairs for the dialog. Both gather all three readings, so every NG
                // limit is reported at once.
                List<string> errorMessage = new List<string>();
                List<(string, string)> errmsg = new List<(string, string)>();
                foreach (KeyValuePair<DataLogKey, string[]> kvp in dataLogDic)
                {
                    // Resets the values to "-" so that a run failing before a reading logs "-"
                    // rather than the previous run's value.
                    kvp.Value[2] = "-";
                }
                // Diag Extend Command Interface
                DiagIf diagIf = new DiagIf(DiagCommand);
                #region Test Unit Ready
                {
                    // A fresh token source for each call, handed to JigTaskMonitor together with
                    // the task so the poll can be cancelled from outside.
                    CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
                    CancellationToken token = cancelTokenSource.Token;
                    token.ThrowIfCancellationRequested();
                    //Test Unit Ready Request
                    Task task = Task.Run(async () =>
                    {
                        // Timer Start
                        Stopwatch sw = Stopwatch.StartNew();
                        (uint?, uint?, uint?) trueSenseCode = (null, null, null);
                        (uint?, uint?, uint?) retrySenseCode = (0x02, 0x04, 0x01);
                        // Each pass sends Test Unit Ready. With no sense code, the poll ends
                        // successfully. A sense code equal to retrySenseCode waits one second and
                        // retries. Any other sense code is logged as OK and ends the poll. With
                        // 1000 ms waits, the roughly 60000 ms bound allows about 60 retries, fewer
                        // if the commands are slow.
                        do
                        {
                            // Test Unit Ready Command
                            JigLogManager.Instance.SetInfoAsync("Test Unit Ready.");
                            TestUnitReady testUnitReady = new TestUnitReady();
                            TestUnitReady.RequestData requestData = testUnitReady.GetRequestCdbData();
                            DriveAtapiCommandRequestData request = CdbRequestToDiagRequest(requestData);
                            // Only this call passes a Judge string to TransportDriveAtapiCommand;
                            // the later calls in this method use the overloads without one.
                            JigJsonDiag.ResponseData judgeInformation = new JigJsonDiag.ResponseData
                            {
                                Judge = "finished|error"
                            };
                            DriveAtapiCommandResponseData response = await diagIf.TransportDriveAtapiCommand(request, judgeInformation);
                            testUnitReady.ExtractResponseCdbData(response.TransferData);

                            // SenseCode が入ってきた場合、1000ms待ってリトライしたい。
                            if (!response.IsExistSenseCode)
                            {
                                JigLogManager.Instance.SetInfoAsync("OK Test Unit Ready.");
                                sw.Reset();
                                return;
                            }

                            // Response から入っていたらリトライする SenseCode だけにしたい。
                            trueSenseCode = (response.SenseKey, response.Asc, response.Ascq);
                            // Relies on SenseKey, Asc and Ascq all being set whenever
                            // IsExistSenseCode is true; a null would throw from .Value and fault
                            // the task.
                            string checkSenseKeyText = "SenseKey : " + response.SenseKey.Value.ToString("X2");
                            string checkAscText = "Asc : " + response.Asc.Value.ToString("X2");
                            string checkAscqText = "Ascq : " + response.Ascq.Value.ToString("X2");
                            string logWriteText = checkSenseKeyText + " / " + checkAscText + " / " + checkAscqText;
                            // Tuple equality compares the three nullable values element by
                            // element, so the poll retries only when all three match exactly.
                            if (trueSenseCode.Equals(retrySenseCode))
                            {
                                JigLogManager.Instance.SetInfoAsync("Test Unit Ready 1sec Wait. " + logWriteText);
                                await Task.Delay(1000);
                                // Checked after each wait, so a cancellation takes effect between
                                // retries rather than during a command.
                                token.ThrowIfCancellationRequested();
                            }
                            else
                            {
                                JigLogManager.Instance.SetInfoAsync("OK " + logWriteText);
                                sw.Reset();
                                return;
                            }

                            // Timeout以内であれば上記処理を続ける
                        } while (sw.ElapsedMilliseconds <= TimeOut);
                        // Timer Stop
                        sw.Stop();
                        // Timeout以内でなかった場合
                        string msg = "Test Unit Ready Time Out. Time : " + sw.ElapsedMilliseconds;
                        // Reached only when the loop bound is passed; the last sense code seen is
                        // kept in trueSenseCode for the dialog.
                        JigLogManager.Instance.SetErrorAsync(msg);
                        try
                        {
                            // Thrown and caught at once so that the TimeoutException becomes the
                            // inner exception of the dialog exception built below.
                            throw new TimeoutException(msg);
                        }
                        catch (Exception ex)
                        {
                            var ngDialogException = new JigCustomException(ex,
                                                                                    JigCustomException.CommandType.CDB,
                                                                                    JigCustomException.NgTypeIndex.CommandRetryTimeoutNg);

                            // The dialog carries, in this order, the command name, the CDB name,
                            // the timeout in milliseconds, and the last sense code seen beside the
                            // expected retry code.
                            ngDialogException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(Diag.TransportDriveAtapiCommand)));
                            ngDialogException.AddNgDialogIndividualMessage(CdbCommandName.Item1, CdbCommandName.Item2, true);
                            (string, string) retryTimeout = JigNgDialogMsgMaker.Common.Timeout.Milliseconds(TimeOut.ToString());
                            ngDialogException.AddNgDialogIndividualMessage(retryTimeout.Item1, retryTimeout.Item2, true);
                            (string, string) senseCode = SenseCode(trueSenseCode, retrySenseCode);
                            ngDialogException.AddNgDialogIndividualMessage(senseCode.Item1, senseCode.Item2, true);
                            throw ngDialogException;
                        }
                    }, cancelTokenSource.Token);

                    // The task is registered with its token source before it is awaited. A failure
                    // inside the task surfaces at the await and goes to the outer catch.
                    await JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource, GetType().FullName, nameof(RequestAndResponse), true);
                    await task;
                }
                #endregion

                #region VU Init Command
                {
                    // Vu Init Request
                    JigLogManager.Instance.SetInfoAsync("VU Command receiving permit.");
                    // The First and then the Second VU Init CDB are sent in that order. Their
                    // responses are not checked, so only a thrown exception stops the run here.
                    VuInit vuInit = new VuInit();
                    VuInit.RequestData requestFirst = vuInit.GetRequestCdbData(VuInit.CdbName.First);
                    DriveAtapiCommandRequestData requestForFirst = CdbRequestToDiagRequest(requestFirst);
                    await DiagIf.TransportDriveAtapiCommand(requestForFirst);

                    VuInit.RequestData requestSecond = vuInit.GetRequestCdbData(VuInit.CdbName.Second);
                    DriveAtapiCommandRequestData requestForSecond = CdbRequestToDiagRequest(requestSecond);
                    await DiagIf.TransportDriveAtapiCommand(requestForSecond);
                }
                #endregion

                #region Viop
                {
                    // Get VOP Request
                    JigLogManager.Instance.SetInfoAsync("Get VOP.");
                    GetViop getIop = new GetViop();
                    // Asks for a VOP measurement on all three media in one command; the wait
                    // values are passed through exactly as given.
                    GetViop.RequestData requestData = new GetViop.RequestData
                    {
                        Mode = GetViop.ModeType.MEASURE_VOP,
                        Media = GetViop.MediaType.BDEX2_DVD_BDSL,
                        WaitBd = 9,
                        WaitDvd = 5,
                        WaitBd2 = 9
                    };
                    // GetRequestCdbData returns the completed request, which replaces the partly
                    // filled one passed in.
                    requestData = getIop.GetRequestCdbData(requestData);
                    DriveAtapiCommandRequestData requestForAvml = CdbRequestToDiagRequest(requestData);
                    DriveAtapiCommandResponseData responseData = await diagIf.TransportDriveAtapiCommand(requestForAvml);
                    GetViop.ResponseData extractedData = getIop.ExtractResponseCdbData(responseData.TransferData);
                    // Shows the first two result bytes as hex; for example, bytes 0x00 and 0x01
                    // give "Get VOP Result : 0001".
                    string checkMsg = "Get VOP Result : " +
                                        extractedData.ResultData.ResultData[0].ToString("X2") +
                                        extractedData.ResultData.ResultData[1].ToString("X2");
                    // The whole result array must equal ResultOk; on any mismatch the three
                    // readings are not decoded and a response-data NG dialog is thrown instead.
                    if (!extractedData.ResultData.ResultData.SequenceEqual(ResultOk))
                    {
                        try
                        {
                            JigLogManager.Instance.SetErrorAsync("NG " + checkMsg);
                            throw new FormatException("NG " + checkMsg);
                        }
                        catch (Exception ex)
                        {
                            var ngDialogException = new JigCustomException(ex,
                                                                                    JigCustomException.CommandType.CDB,
                                                                                    JigCustomException.NgTypeIndex.CommandResponseDataNg);

                            ngDialogException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(Diag.TransportDriveAtapiCommand)));
                            ngDialogException.AddNgDialogIndividualMessage(CdbCommandName.Item1, CdbCommandName.Item2, true);
                            (string, string) cdbRetultData = CdbCommandResult(extractedData.ResultData.ResultData);
                            string summaryResult = cdbRetultData.Item1;
                            string detailResult = cdbRetultData.Item2;
                            ngDialogException.AddNgDialogIndividualMessage(summaryResult, detailResult, true);
                            throw ngDialogException;
                        }
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync("OK " + checkMsg);
                    }

                    bool ngFlg = false;
                    // BD EX2 VOP
                    ushort roundBdEx2Viop = (ushort)(extractedData.BdViopData.ResultData[0] << 8 |
                                                          extractedData.BdViopData.ResultData[1]);
                    VopBdEx2.Data = roundBdEx2Viop;
                    dataLogDic[DataLogKey.VopBdEx2][2] = VopBdEx2.Data.ToString();
                    // Limits arrive as strings, and a null or empty limit is skipped. ushort.Parse
                    // throws for text that is not numeric or lies outside 0 to 65535, and the
                    // outer catch wraps that.
                    string maxBdEx2 = resData[BdEx2Vop].ElAndFtMax;
                    if (!string.IsNullOrEmpty(maxBdEx2))
                    {
                        // The limits are inclusive: with a max of 600, a reading of 600 passes and
                        // 601 is NG. Either limit alone can set ngFlg.
                        ngFlg |= roundBdEx2Viop > ushort.Parse(maxBdEx2);
                    }
                    string minBdEx2 = resData[BdEx2Vop].ElAndFtMin;
                    if (!string.IsNullOrEmpty(minBdEx2))
                    {
                        ngFlg |= roundBdEx2Viop < ushort.Parse(minBdEx2);
                    }
                    string chkMsgBdEx2 = string.Format($"BD EX2 VOP {roundBdEx2Viop}mV [SPEC: Min {minBdEx2}mV Max {maxBdEx2}mV]");

                    if (ngFlg)
                    {
                        chkMsgBdEx2 = "NG " + chkMsgBdEx2;
                        JigLogManager.Instance.SetErrorAsync(chkMsgBdEx2);

                        errorMessage.Add(chkMsgBdEx2);
                        // SpecJudge builds the dialog pair of item name, measured value and spec
                        // range for this reading.
                        errmsg.Add(SpecJudge("BD EX2 VOP", roundBdEx2Viop + "mV", "Min " + minBdEx2 + "mV Max " + maxBdEx2 + "mV"));
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync("OK " + chkMsgBdEx2);
                    }

                    // Cleared so that an NG result for BD EX2 does not carry over into the DVD
                    // judgment.
                    ngFlg = false;
                    // DVD VOP
                    ushort roundDvdViop = (ushort)(extractedData.DvdViopData.ResultData[0] << 8 |
                                                          extractedData.DvdViopData.ResultData[1]);
                    VopDvd.Data = roundDvdViop;
                    dataLogDic[DataLogKey.VopDvd][2] = VopDvd.Data.ToString();
                    string maxDvd = resData[DvdVop].ElAndFtMax;
                    if (!string.IsNullOrEmpty(maxDvd))
                    {
                        ngFlg |= roundDvdViop > ushort.Parse(maxDvd);
                    }
                    string minDvd = resData[DvdVop].ElAndFtMin;
                    if (!string.IsNullOrEmpty(minDvd))
                    {
                        ngFlg |= roundDvdViop < ushort.Parse(minDvd);
                    }
                    string chkMsgDvd = string.Format($"DVD VOP {roundDvdViop}mV [SPEC: Min {minDvd}mV Max {maxDvd}mV]");

                    if (ngFlg)
                    {
                        chkMsgDvd = "NG " + chkMsgDvd;
                        JigLogManager.Instance.SetErrorAsync(chkMsgDvd);

                        errorMessage.Add(chkMsgDvd);
                        errmsg.Add(SpecJudge("DVD VOP", roundDvdViop + "mV", "Min " + minDvd + "mV Max " + maxDvd + "mV"));
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync("OK " + chkMsgDvd);
                    }

                    // Cleared again so that an NG result for DVD does not carry over into the BD
                    // SL judgment.
                    ngFlg = false;
                    // BD SL VOP
                    ushort roundBdSlViop = (ushort)(extractedData.BdSlViopData.ResultData[0] << 8 |
                                                                extractedData.BdSlViopData.ResultData[1]);
                    VopBdSl.Data = roundBdSlViop;
                    dataLogDic[DataLogKey.VopBdSl][2] = VopBdSl.Data.ToString();
                    string maxBdSl = resData[BdSlVop].ElAndFtMax;
                    if (!string.IsNullOrEmpty(maxBdSl))
                    {
                        ngFlg |= roundBdSlViop > ushort.Parse(maxBdSl);
                    }
                    string minBdSl = resData[BdSlVop].ElAndFtMin;
                    if (!string.IsNullOrEmpty(minBdSl))
                    {
                        ngFlg |= roundBdSlViop < ushort.Parse(minBdSl);
                    }
                    string chkMsgBdSl = string.Format($"BD SL VOP {roundBdSlViop}mV [SPEC: Min {minBdSl}mV Max {maxBdSl}mV]");



                    if (ngFlg)
                    {
                        chkMsgBdSl = "NG " + chkMsgBdSl;
                        JigLogManager.Instance.SetErrorAsync(chkMsgBdSl);

                        errorMessage.Add(chkMsgBdSl);
                        errmsg.Add(SpecJudge("BD SL VOP", roundBdSlViop + "mV", "Min " + minBdSl + "mV Max " + maxBdSl + "mV"));
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync("OK " + chkMsgBdSl);
                    }

                    // Raised once, after all three readings have been judged. The NG texts are
                    // appended without a separator to form the exception message.
                    if (errorMessage.Count > 0)
                    {
                        StringBuilder errAppend = new StringBuilder();
                        foreach (string errorMessageString in errorMessage)
                        {
                            errAppend.Append(errorMessageString);
                        }
                        try
                        {
                            throw new ArgumentException(errAppend.ToString());
                        }
                        catch (Exception ex)
                        {
                            // Marked as a spec NG, unlike the timeout and response-data NG dialogs
                            // raised earlier in this method.
                            var ngDialogException = new JigCustomException(ex,
                                                                           JigCustomException.CommandType.MoseDiag,
                                                                           JigCustomException.NgTypeIndex.SpecNg);


                            ngDialogException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(Diag.TransportDriveAtapiCommand)));
                            // Adds one dialog message for each NG reading, in the order BD EX2,
                            // DVD, BD SL.
                            foreach ((string, string) error in errmsg)
                            {
                                var (summaryType, detail) = error;
                                ngDialogException.AddNgDialogIndividualMessage(summaryType, detail, true);
                            }

                            throw ngDialogException;
                        }

                    }
                }
                #endregion

            }
            catch (Exception exception)
            {
                // リトライ時間計測停止処理
                JigRetryHolder.Instance.UpdateAllRetry();
                // Every failure, including the dialog exceptions built above, is wrapped once more
                // here, after the retry timers have been updated.
                throw new JigCustomException(exception);
            }
            finally
            {
                // DataLog 出力
                AddDataLogData();
            }
        }

        /// <summary>
        /// Writes each of the three dataLogDic entries to both the drive data log and the FT data
        /// log. For each entry, the same two StoreProcess objects are refilled with name, type and
        /// value before Store is called.
        /// </summary>
        private void AddDataLogData()
        {
            DriveDataLog.StoreProcess storeProcessData = new DriveDataLog.StoreProcess();
            DriveFtDataLog.StoreProcess storeFtProcessData = new DriveFtDataLog.StoreProcess();
            foreach (KeyValuePair<DataLogKey, string[]> kvp in dataLogDic)
            {
                storeProcessData.KeyName = kvp.Value[0];
                storeFtProcessData.KeyName = kvp.Value[0];

                storeProcessData.KeyType = kvp.Value[1];
                storeFtProcessData.KeyType = kvp.Value[1];

                storeProcessData.Value = kvp.Value[2];
                storeFtProcessData.Value = kvp.Value[2];

                DriveDataLog.Instance.Store(storeProcessData);
                DriveFtDataLog.Instance.Store(storeFtProcessData);
            }
        }
    }
}
