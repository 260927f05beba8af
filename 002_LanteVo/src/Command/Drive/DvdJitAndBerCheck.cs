/*
 * Runs a DVD jitter and error-count check on a drive by sending CDB commands through the
 * diagnostic ATAPI transport, trying up to three disc addresses in turn. For each address it
 * seeks, then runs four measurements (DC jitter, P jitter, PI errors, PO errors). Each measurement
 * is preceded by a Heroic setting command. Each raw two-byte result is converted, logged, written
 * into the shared dataLogDic and compared with optional maximum limits from resData. A bad command
 * result throws once all four measurements of that address are done. A spec failure moves to the
 * next address when auto retry is on and otherwise throws. The finally block always stores the
 * recorded values to the drive data log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanteVo.Command.Cdb;
using LanteVo.Command.Diag;
using LanteVo.Command.Diag.Interface;
using LanteVo.Common;
using LanteVo.Common.Log;

namespace LanteVo.Command.Drive
{
    /// <summary>
    /// Measurement step for one drive check; uses DiagIf, ResultOk and CdbRequestToDiagRequest from
    /// DriveBase.
    /// </summary>
    internal class DvdJitAndBerCheck : DriveBase
    {

        /// <summary>
        /// Row identifiers for the drive data log; each maps to one entry of dataLogDic.
        /// </summary>
        enum DataLogKey
        {
            Psn,
            DSeatJit,
            PJitter,
            PiErr,
            PiNoSolutionErr,
            PoErr,
            PoNoSolutionErr
        }

        /// <summary>
        /// Each array holds key name, unit label and value, in that order, and StoreDataLog reads
        /// all three. Only index 2 changes. Because this is instance state, RequestAndResponse
        /// resets every value to "-" first so values from an earlier call are not stored again.
        /// </summary>
        Dictionary<DataLogKey, string[]> dataLogDic = new Dictionary<DataLogKey, string[]>
        {
            { DataLogKey.Psn, new string[]{"PSN", "[hex]", "-" } },
            { DataLogKey.DSeatJit, new string[]{"DVD_DCSeatJit", "[%]", "-" } },
            { DataLogKey.PJitter, new string[]{"DVD_PJitter", "[%]", "-" } },
            { DataLogKey.PiErr, new string[]{"DVD_PIERR", "[dec]", "-" } },
            { DataLogKey.PiNoSolutionErr, new string[]{"DVD_PINoSolutionErr", "[dec]", "-" } },
            { DataLogKey.PoErr, new string[]{"DVD_POERR", "[dec]", "-" } },
            { DataLogKey.PoNoSolutionErr, new string[]{"DVD_PONoSolutionErr", "[dec]", "-" } },
        };
        /// <summary>
        /// These names serve both as keys into resData and as labels in log and dialog text. A
        /// missing key in resData raises KeyNotFoundException only when that measurement's command
        /// result was OK, and the outer catch wraps it.
        /// </summary>
        const string DcJitter = "DC-Jitter";
        const string PJitter = "P-Jitter";
        const string PIError = "PI_Error";
        const string PINoSolutionError = "PI_No_Solution_Error";
        const string POError = "PO_Error";
        const string PONoSolutionError = "PO_No_Solution_Error";
        /// <summary>
        /// Used as DC jitter % = sqrt(raw × coefficient); for raw 1000 that is sqrt(38.146973) ≈
        /// 6.176.
        /// </summary>
        const double DCJitterCoefficient = 0.038146973;

        /// <summary>
        /// Passed as SamplingCount for both the PI and the PO error measurement.
        /// </summary>
        const byte PioMeasureSamplingCount = 1;
        /// <summary>
        /// Allows two retries, so three attempts in all, one per entry of the psn array. A larger
        /// value would let retryCount index past the end of psn.
        /// </summary>
        const int RetryMax = 2;

        public DvdJitAndBerCheck(DiagCommand diagCommand) : base(diagCommand)
        {
        }

        /// <summary>
        /// reqData must contain the key "AutoRetry". resData supplies the Max limit strings keyed
        /// by the six measurement names; an empty or null Max skips that judgement.
        /// </summary>
        public async Task RequestAndResponse(Dictionary<string, JigJsonDrive.AutoRetryRequestData> reqData, Dictionary<string, JigJsonDrive.ResponseDvdJitAndBerCheck> resData)
        {
            // Every exception thrown inside, including the JigCustomException built below, ends in
            // the catch at the end, which wraps it once more.
            try
            {
                // Dataログ初期化
                foreach (var item in dataLogDic)
                    item.Value[2] = "-";

                // Counts retries and also selects the address for the current attempt from psn.
                int retryCount = 0;
                bool isAutoRetry = reqData["AutoRetry"].IsAutoRetry;

                // One four-byte address per attempt, used for the seek and for every measurement
                // of that attempt.
                byte[][] psn = { new byte[] { 0x00, 0x03, 0x00, 0x00 }, new byte[] { 0x00, 0x04, 0x00, 0x00 }, new byte[] { 0x00, 0x05, 0x00, 0x00 } };

                bool operationError = false;
                bool judgeError = false;

                // エラーログ／ダイアログ用保存用
                List<(string, string)> errmsg;

                // Left only by the break after an attempt with no errors, or by a throw.
                while (true)
                {
                    // Recreated per attempt, so a final exception carries only the messages of the
                    // last attempt.
                    errmsg = new List<(string, string)>();
                    // The data log keeps the address of the last attempt made.
                    dataLogDic[DataLogKey.Psn][2] = "0x" + psn[retryCount].ToByteString();
                    JigLogManager.Instance.SetInfoAsync($"PSN: {dataLogDic[DataLogKey.Psn][2]}");

                    // フラグ初期化
                    operationError = false;
                    // Resetting per attempt keeps failures of an earlier address from deciding
                    // this one. JitterCalc can set operationError again below.
                    judgeError = false;

                    // VU SEEK
                    JigLogManager.Instance.SetInfoAsync("VU SEEK");
                    // The seek response is not read. The measurements that follow use the same
                    // address.
                    var vuSeek = new VuSeek();
                    var vuSeekReqData = new VuSeek.RequestData() { Speed = 2, Pause = 0, PsnMsf = psn[retryCount] };
                    vuSeekReqData = vuSeek.GetRequestCdbData(vuSeekReqData);
                    var vuSeekDiagReqData = CdbRequestToDiagRequest(vuSeekReqData);
                    await DiagIf.TransportDriveAtapiCommand(vuSeekDiagReqData);

                    // ＤＣ−Ｊｉｔｔｅｒ　Ｍｅａｓｕｒｅｍｅｎｔ
                    await JitterCalc(DcJitter);
                    // JitterCalc ran first. A Heroic failure there only marks operationError, and
                    // this measurement still runs.
                    JigLogManager.Instance.SetInfoAsync("DC-Jitter Measurement.");
                    var measureJit = new JitterMeasure();
                    // Requests a DC jitter measurement over one revolution at the current address.
                    var measureJitReqData = new JitterMeasure.RequestData() { Jitter = measureJit.DcJitter, Address = psn[retryCount], Mode = measureJit.OnlyMeasureOneRevolution };
                    measureJitReqData = measureJit.GetRequestCdbData(measureJitReqData);
                    var measureJitDiagReqData = CdbRequestToDiagRequest(measureJitReqData);
                    var measureJitDiagResData = await DiagIf.TransportDriveAtapiCommand(measureJitDiagReqData);
                    // The parsed response holds a result code (ResultData) and the raw jitter
                    // value (JitterValueData).
                    var measureJitResData = measureJit.ExtractResponseCdbData(measureJitDiagResData.TransferData);

                    // ダイアログに表示する為先に値を取得する
                    string measureJitResStr = $"{DcJitter} Measurement. Result : {measureJitResData.ResultData.ResultData[0]:X2}{measureJitResData.ResultData.ResultData[1]:X2}";
                    // The result code is compared with ResultOk from the base class. Any mismatch
                    // counts as an operation error, and no value is recorded.
                    if (!measureJitResData.ResultData.ResultData.SequenceEqual(ResultOk))
                    {
                        JigLogManager.Instance.SetErrorAsync($"NG {measureJitResStr}");
                        // The remaining measurements still run. The throw comes after all four so
                        // that every failure is collected into errmsg.
                        operationError = true;
                        errmsg.Add
                        (
                            JigNgDialogMsgMaker.Drive.CdbCommandName
                        );
                        errmsg.Add
                        (
                            JigNgDialogMsgMaker.Drive.CdbCommandResult(measureJitResData.ResultData.ResultData)
                        );
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync($"OK {measureJitResStr}");
                        // Big-endian 16-bit value: bytes 0x01, 0x2C give 300.
                        var measureJitVal = (UInt16)((measureJitResData.JitterValueData.ResultData[0] << 8) | measureJitResData.JitterValueData.ResultData[1]);

                        var measureJitPer = Math.Sqrt(measureJitVal * DCJitterCoefficient);
                        // The data log gets the percentage, while the info log line below records
                        // the raw value.
                        dataLogDic[DataLogKey.DSeatJit][2] = measureJitPer.ToString();
                        JigLogManager.Instance.SetInfoAsync($"{DcJitter} value: {measureJitVal}");


                        // 判定
                        if (!string.IsNullOrEmpty(resData[DcJitter].Max))
                        {
                            string message = $"{DcJitter} Measurement {measureJitPer}% [SPEC Max{resData[DcJitter].Max}%]";
                            // Only a value strictly above Max fails; a value equal to Max passes.
                            if (measureJitPer > Convert.ToDouble(resData[DcJitter].Max))
                            {
                                errmsg.Add
                                 (
                                     JigNgDialogMsgMaker.Common.SpecJudge(DcJitter, measureJitPer.ToString(), $"Max {resData[DcJitter].Max}")
                                 );
                                JigLogManager.Instance.SetErrorAsync($"NG {message}");
                                // Marks a spec failure but continues, so the other measurements
                                // are still logged and judged.
                                judgeError = true;
                            }
                            else
                            {
                                JigLogManager.Instance.SetInfoAsync($"OK {message}");
                            }
                        }
                    }


                    // ＰーＪｉｔｔｅｒ　Ｍｅａｓｕｒｅｍｅｎｔ
                    await JitterCalc(PJitter);
                    JigLogManager.Instance.SetInfoAsync("P-Jitter Measurement.");
                    // Same sequence as DC jitter with the P jitter selector. The variables from
                    // the DC step are reused.
                    measureJit = new JitterMeasure();
                    measureJitReqData = new JitterMeasure.RequestData() { Jitter = measureJit.PJitter, Address = psn[retryCount], Mode = measureJit.OnlyMeasureOneRevolution };
                    measureJitReqData = measureJit.GetRequestCdbData(measureJitReqData);
                    measureJitDiagReqData = CdbRequestToDiagRequest(measureJitReqData);
                    measureJitDiagResData = await DiagIf.TransportDriveAtapiCommand(measureJitDiagReqData);
                    measureJitResData = measureJit.ExtractResponseCdbData(measureJitDiagResData.TransferData);

                    // ダイアログに表示する為先に値を取得する
                    measureJitResStr = $"{PJitter} Measurement. Result : {measureJitResData.ResultData.ResultData[0]:X2}{measureJitResData.ResultData.ResultData[1]:X2}";
                    // Failure here adds a second command-name and result pair to errmsg alongside
                    // any earlier ones.
                    if (!measureJitResData.ResultData.ResultData.SequenceEqual(ResultOk))
                    {
                        JigLogManager.Instance.SetErrorAsync($"NG {measureJitResStr}");
                        operationError = true;
                        errmsg.Add
                        (
                            JigNgDialogMsgMaker.Drive.CdbCommandName
                        );
                        errmsg.Add
                        (
                            JigNgDialogMsgMaker.Drive.CdbCommandResult(measureJitResData.ResultData.ResultData)
                        );
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync($"OK {measureJitResStr}");
                        // Same big-endian assembly as the DC value.
                        var measureJitVal = (UInt16)((measureJitResData.JitterValueData.ResultData[0] << 8) | measureJitResData.JitterValueData.ResultData[1]);

                        // P_Jit[%]＝√(rms/28^2/2^6) ×100
                        var measureJitPer = Math.Sqrt(measureJitVal / Math.Pow(28, 2) / Math.Pow(2, 6)) * 100;
                        // Stored as a percentage, like the DC jitter row.
                        dataLogDic[DataLogKey.PJitter][2] = measureJitPer.ToString();
                        JigLogManager.Instance.SetInfoAsync($"{PJitter} value: {measureJitVal}");


                        // 判定
                        if (!string.IsNullOrEmpty(resData[PJitter].Max))
                        {
                            string message = $"{PJitter} Measurement {measureJitPer}% [SPEC Max{resData[PJitter].Max}%]";
                            // Strictly greater than Max fails; parsing is the same as for DC
                            // jitter.
                            if (measureJitPer > Convert.ToDouble(resData[PJitter].Max))
                            {
                                errmsg.Add
                                 (
                                     JigNgDialogMsgMaker.Common.SpecJudge(PJitter, measureJitPer.ToString(), $"Max {resData[PJitter].Max}")
                                 );
                                JigLogManager.Instance.SetErrorAsync($"NG {message}");
                                judgeError = true;
                            }
                            else
                            {
                                JigLogManager.Instance.SetInfoAsync($"OK {message}");
                            }
                        }
                    }


                    // ＰＩＯエラー　測定
                    await JitterCalc(PIError);
                    JigLogManager.Instance.SetInfoAsync("PI_Error Measurement.");
                    var pioErrorMeasure = new PioErrorMeasure();
                    // Selects PI counting through pioErrorMeasure.Pi with the single sampling
                    // count at the current address.
                    var pioErrorReqData = new PioErrorMeasure.RequestData() { Address = psn[retryCount], SamplingCount = PioMeasureSamplingCount, PioSelect = pioErrorMeasure.Pi };
                    pioErrorReqData = pioErrorMeasure.GetRequestCdbData(pioErrorReqData, PioErrorMeasure.Media.Dvd);
                    var pioErrorDiagReqData = CdbRequestToDiagRequest(pioErrorReqData);
                    var pioErrorDiagResData = await DiagIf.TransportDriveAtapiCommand(pioErrorDiagReqData);
                    // The DVD-specific parser yields the result code plus two counters: errors and
                    // no-solution errors.
                    var pioErrorResData = pioErrorMeasure.ExtractDvdResponseCdbData(pioErrorDiagResData.TransferData);

                    // ダイアログに表示する為先に値を取得する
                    string pioErrorResStr = $"{PIError} Measurement. Result : {pioErrorResData.ResultData.ResultData[0]:X2}{pioErrorResData.ResultData.ResultData[1]:X2}";
                    // A bad result code leaves both the PI rows and the PI no-solution rows at
                    // "-".
                    if (!pioErrorResData.ResultData.ResultData.SequenceEqual(ResultOk))
                    {
                        JigLogManager.Instance.SetErrorAsync($"NG {pioErrorResStr}");
                        operationError = true;
                        errmsg.Add
                        (
                            JigNgDialogMsgMaker.Drive.CdbCommandName
                        );
                        errmsg.Add
                        (
                            JigNgDialogMsgMaker.Drive.CdbCommandResult(pioErrorResData.ResultData.ResultData)
                        );
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync($"OK {pioErrorResStr}");
                        // Error count, big-endian: bytes 0x00, 0x0A give 10.
                        var pioErrVal = (UInt16)((pioErrorResData.PioErrorData.ResultData[0] << 8) | pioErrorResData.PioErrorData.ResultData[1]);
                        // No-solution error count, assembled the same way.
                        var pioNsErrVal = (UInt16)((pioErrorResData.PioNoSolutionErrorData.ResultData[0] << 8) | pioErrorResData.PioNoSolutionErrorData.ResultData[1]);
                        dataLogDic[DataLogKey.PiErr][2] = pioErrVal.ToString();
                        dataLogDic[DataLogKey.PiNoSolutionErr][2] = pioNsErrVal.ToString();
                        JigLogManager.Instance.SetInfoAsync($"{PIError} value: {pioErrVal}");
                        JigLogManager.Instance.SetInfoAsync($"{PINoSolutionError} value: {pioNsErrVal}");

                        // 判定
                        if (!string.IsNullOrEmpty(resData[PIError].Max))
                        {
                            string message = $"{PIError} Measurement {pioErrVal} [SPEC Max{resData[PIError].Max}]";
                            // Max is parsed with Convert.ToUInt16. A decimal, negative or
                            // above-65535 string throws FormatException or OverflowException,
                            // which the outer catch wraps.
                            if (pioErrVal > Convert.ToUInt16(resData[PIError].Max))
                            {
                                errmsg.Add
                                 (
                                     JigNgDialogMsgMaker.Common.SpecJudge(PIError, pioErrVal.ToString(), $"Max {resData[PIError].Max}")
                                 );
                                JigLogManager.Instance.SetErrorAsync($"NG {message}");
                                judgeError = true;
                            }
                            else
                            {
                                JigLogManager.Instance.SetInfoAsync($"OK {message}");
                            }
                        }

                        // 判定
                        if (!string.IsNullOrEmpty(resData[PINoSolutionError].Max))
                        {
                            string message = $"{PINoSolutionError} Measurement {pioNsErrVal} [SPEC Max{resData[PINoSolutionError].Max}]";
                            // Judged separately from the PI error count, so both can add messages
                            // in one attempt.
                            if (pioNsErrVal > Convert.ToUInt16(resData[PINoSolutionError].Max))
                            {
                                errmsg.Add
                                 (
                                     JigNgDialogMsgMaker.Common.SpecJudge(PINoSolutionError, pioNsErrVal.ToString(), $"Max {resData[PINoSolutionError].Max}")
                                 );
                                JigLogManager.Instance.SetErrorAsync($"NG {message}");
                                judgeError = true;
                            }
                            else
                            {
                                JigLogManager.Instance.SetInfoAsync($"OK {message}");
                            }
                        }
                    }


                    // ＰＯエラー　測定
                    await JitterCalc(POError);
                    JigLogManager.Instance.SetInfoAsync("PO_Error Measurement.");
                    // Fresh instance for the PO pass; it reuses the PI variables with the Po
                    // selector.
                    pioErrorMeasure = new PioErrorMeasure();
                    pioErrorReqData = new PioErrorMeasure.RequestData() { Address = psn[retryCount], SamplingCount = PioMeasureSamplingCount, PioSelect = pioErrorMeasure.Po };
                    pioErrorReqData = pioErrorMeasure.GetRequestCdbData(pioErrorReqData, PioErrorMeasure.Media.Dvd);
                    pioErrorDiagReqData = CdbRequestToDiagRequest(pioErrorReqData);
                    pioErrorDiagResData = await DiagIf.TransportDriveAtapiCommand(pioErrorDiagReqData);
                    pioErrorResData = pioErrorMeasure.ExtractDvdResponseCdbData(pioErrorDiagResData.TransferData);

                    // ダイアログに表示する為先に値を取得する
                    pioErrorResStr = $"{POError} Measurement. Result : {pioErrorResData.ResultData.ResultData[0]:X2}{pioErrorResData.ResultData.ResultData[1]:X2}";
                    // Same operation-error handling as the PI pass, adding its own pair to errmsg.
                    if (!pioErrorResData.ResultData.ResultData.SequenceEqual(ResultOk))
                    {
                        JigLogManager.Instance.SetErrorAsync($"NG {pioErrorResStr}");
                        operationError = true;
                        errmsg.Add
                        (
                            JigNgDialogMsgMaker.Drive.CdbCommandName
                        );
                        errmsg.Add
                        (
                            JigNgDialogMsgMaker.Drive.CdbCommandResult(pioErrorResData.ResultData.ResultData)
                        );
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync($"OK {pioErrorResStr}");
                        // Counts are read from the same fields as for PI but go into the PO rows.
                        var pioErrVal = (UInt16)((pioErrorResData.PioErrorData.ResultData[0] << 8) | pioErrorResData.PioErrorData.ResultData[1]);
                        var pioNsErrVal = (UInt16)((pioErrorResData.PioNoSolutionErrorData.ResultData[0] << 8) | pioErrorResData.PioNoSolutionErrorData.ResultData[1]);
                        dataLogDic[DataLogKey.PoErr][2] = pioErrVal.ToString();
                        dataLogDic[DataLogKey.PoNoSolutionErr][2] = pioNsErrVal.ToString();
                        JigLogManager.Instance.SetInfoAsync($"{POError} value: {pioErrVal}");
                        JigLogManager.Instance.SetInfoAsync($"{PONoSolutionError} value: {pioNsErrVal}");

                        // 判定
                        if (!string.IsNullOrEmpty(resData[POError].Max))
                        {
                            string message = $"{POError} Measurement {pioErrVal} [SPEC Max{resData[POError].Max}]";
                            // Same integer limit parsing and strict comparison as for PI errors.
                            if (pioErrVal > Convert.ToUInt16(resData[POError].Max))
                            {
                                errmsg.Add
                                 (
                                     JigNgDialogMsgMaker.Common.SpecJudge(POError, pioErrVal.ToString(), $"Max {resData[POError].Max}")
                                 );
                                JigLogManager.Instance.SetErrorAsync($"NG {message}");
                                judgeError = true;
                            }
                            else
                            {
                                JigLogManager.Instance.SetInfoAsync($"OK {message}");
                            }
                        }

                        // 判定
                        if (!string.IsNullOrEmpty(resData[PONoSolutionError].Max))
                        {
                            string message = $"{PONoSolutionError} Measurement {pioNsErrVal} [SPEC Max{resData[PONoSolutionError].Max}]";
                            // PO no-solution count is judged independently of the PO error count.
                            if (pioNsErrVal > Convert.ToUInt16(resData[PONoSolutionError].Max))
                            {
                                errmsg.Add
                                 (
                                     JigNgDialogMsgMaker.Common.SpecJudge(PONoSolutionError, pioNsErrVal.ToString(), $"Max {resData[PONoSolutionError].Max}")
                                 );
                                JigLogManager.Instance.SetErrorAsync($"NG {message}");
                                judgeError = true;
                            }
                            else
                            {
                                JigLogManager.Instance.SetInfoAsync($"OK {message}");
                            }
                        }
                    }

                    // 動作判定
                    if (operationError)
                    {
                        // Checked before judgeError, so a command failure ends the run without
                        // retry even when spec failures also happened.
                        try
                        {
                            string message = $"Operation result Error";
                            JigLogManager.Instance.SetErrorAsync(message);
                            // Thrown only to be caught at once and wrapped with the CDB command
                            // type and response-data NG category.
                            throw new FormatException(message);
                        }
                        catch (Exception ex)
                        {
                            var ngException = new JigCustomException(ex, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                            ngException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                            foreach (var item in errmsg)
                            {
                                // Every collected message is attached, including spec failures
                                // from this attempt. A Heroic failure adds no message of its own.
                                ngException.AddNgDialogIndividualMessage(item.Item1, item.Item2, true);
                            }
                            // The outer catch wraps this exception again.
                            throw ngException;
                        }
                    }

                    // スペック判定
                    if (judgeError)
                    {
                        // Trace: psn[0] fails spec, retryCount 0→1; psn[1] fails, 1→2; psn[2]
                        // fails, 2 is not below 2, so it throws. With auto retry off the first
                        // spec failure throws.
                        if (isAutoRetry && retryCount < RetryMax)
                        {
                            JigLogManager.Instance.SetInfoAsync($"Auto Retry Execute. [RetryCount : {retryCount} -> {retryCount + 1}]");
                            // The next pass uses the following address in psn.
                            retryCount++;
                        }
                        else
                        {
                            try
                            {
                                string message = $"Auto Retry Error. [RetryCount : {retryCount} / AutoRetry : {isAutoRetry}]";
                                JigLogManager.Instance.SetErrorAsync(message);
                                // Thrown only to be caught and wrapped as a spec NG that carries
                                // this attempt's messages.
                                throw new ArgumentException(message);
                            }
                            catch (Exception ex)
                            {
                                // Tagged with the MoseDiag type and SpecNg category, unlike the
                                // CDB type used for command failures.
                                var ngException = new JigCustomException(ex, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                                ngException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                                foreach (var item in errmsg)
                                {
                                    ngException.AddNgDialogIndividualMessage(item.Item1, item.Item2, true);
                                }
                                throw ngException;
                            }
                        }
                    }
                    else
                    {
                        // 正常終了
                        break;
                    }
                }

                // Local function that captures operationError, so a Heroic failure marks the
                // current attempt. resKeyName is used only in log text.
                async Task JitterCalc(string resKeyName)
                {
                    // Heroic制御
                    JigLogManager.Instance.SetInfoAsync("Heroic Control.");
                    var heroic = new HeroicSetting();
                    var heroicReqData = heroic.GetRequestCdbData();
                    var heroicDiagReqData = CdbRequestToDiagRequest(heroicReqData);
                    var heroicDiagResData = await DiagIf.TransportDriveAtapiCommand(heroicDiagReqData);
                    // The response parse reads only the result code.
                    var heroicResData = heroic.ExtractResponseCdbData(heroicDiagResData.TransferData);

                    // A failed Heroic result is logged and flagged but adds nothing to errmsg.
                    if (!heroicResData.ResultData.ResultData.SequenceEqual(ResultOk))
                    {
                        JigLogManager.Instance.SetErrorAsync($"NG {resKeyName} Heroic Control. " +
                            "Result : " +
                            $"{heroicResData.ResultData.ResultData[0]:X2}" +
                            $"{heroicResData.ResultData.ResultData[1]:X2}"
                        );
                        operationError = true;
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync($"OK {resKeyName} Heroic Control. " +
                            "Result : " +
                            $"{heroicResData.ResultData.ResultData[0]:X2}" +
                            $"{heroicResData.ResultData.ResultData[1]:X2}"
                        );
                    }
                }
            }
            catch (Exception ex)
            {
                // Runs for any failure, including the exceptions wrapped above, before it throws
                // again.
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(ex);
            }
            finally
            {
                // Runs on success and failure alike. A row whose measurement was not reached or
                // failed keeps "-".
                StoreDataLog();
            }
        }

        /// <summary>
        /// Sends the seven dataLogDic rows to DriveDataLog, one Store call per row.
        /// </summary>
        private void StoreDataLog()
        {
            // One StoreProcess object is filled again for every row before each Store call.
            var spec = new DriveDataLog.StoreProcess();
            foreach (var item in dataLogDic)
            {
                spec.KeyName = item.Value[0];
                spec.KeyType = item.Value[1];
                spec.Value = item.Value[2];
                DriveDataLog.Instance.Store(spec);
            }
        }
    }
}
