/*
 * Measures an address error rate for one medium through diagnostic ATAPI commands and records the
 * results in the drive data log. Setup must run first: it pairs the request and response entries
 * for each medium in mediaDic. RequestAndResponse then looks up its medium by the first key of its
 * request dictionary. Each pass sets the read speed, reads at a recorded-area PSN converted to an
 * LBA, checks a deceleration byte, waits, then runs an Stw measurement at an unrecorded-area PSN
 * and compares the computed rate with the response's Stw maximum. A failing check restarts the
 * pass at a shifted PSN while auto retry is on and the shared retry count is below RetryMax;
 * otherwise a JigCustomException is thrown, and dataLogDic's entries are stored either way.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using LanteVo.Common;
using LanteVo.Common.Log;
using static LanteVo.Common.JigJsonDrive;
using LanteVo.Command.Diag;
using LanteVo.Command.Diag.Interface;
using LanteVo.Command.Cdb;
using static LanteVo.Command.Diag.Interface.DiagIf;

namespace LanteVo.Command.Drive
{
    /// <summary>
    /// Stw測定クラス
    /// </summary>
    class AddressErrorRate : DriveBase
    {
        /// <summary>
        /// Retry最大数
        /// </summary>
        private const uint RetryMax = 5;

        /// <summary>
        /// Retry値Record現象
        /// </summary>
        private const uint RetryRecordRadix = 32;

        /// <summary>
        /// Retry値UnRecord現象
        /// </summary>
        private const uint RetryUnRecordRadix = 8192;

        /// <summary>
        /// 媒体判定処理
        /// </summary>
        private readonly Dictionary<string, Tuple<RequestAddressErrorRate, ResponseAddressErrorRate>> mediaDic;

        /// <summary>
        /// DataLog格納Dic
        /// </summary>
        private enum DataLogKey
        {
            Psn,
            StwCorrectNum,
            StwUncorrectNum,
            AddErrRate
        }

        /// <summary>
        /// DataLog格納Dic
        /// </summary>
        private Dictionary<DataLogKey, string[]> dataLogDic = new Dictionary<DataLogKey, string[]>
        {
            /* item key, keyName, type, value */
            {DataLogKey.Psn,            new string [] {"PSN",             "[hex]", "-"} },
            {DataLogKey.StwCorrectNum,  new string [] {"StwCorrectNum",   "[dec]", "-"} },
            {DataLogKey.StwUncorrectNum,new string [] {"StwUncorrectNum", "[dec]", "-"} },
            {DataLogKey.AddErrRate,     new string [] {"AddErrRate",      "[dec]", "-"} }
        };

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="diagCommand">Mose Diag</param>
        public AddressErrorRate(DiagCommand diagCommand) : base(diagCommand)
        {
            mediaDic = new Dictionary<string, Tuple<RequestAddressErrorRate, ResponseAddressErrorRate>>();
        }

        /// <summary>
        /// 実行媒体毎のデータを格納する
        /// </summary>
        /// <param name="reqData"></param>
        /// <param name="resData"></param>
        public async System.Threading.Tasks.Task Setup(
            Dictionary<string, RequestAddressErrorRate> reqData,
            Dictionary<string, ResponseAddressErrorRate> resData)
        {
            // Cleared first so a repeated Setup holds only this call's pairs; without it, Add
            // would throw on a key left over from an earlier call.
            mediaDic.Clear();
            foreach (KeyValuePair<string, RequestAddressErrorRate> q in reqData)
            {
                // A medium is kept only if both dictionaries contain it; a request with no
                // matching response is dropped, and RequestAndResponse for that medium then fails
                // on its mediaDic lookup.
                if (resData.ContainsKey(q.Key))
                {
                    ResponseAddressErrorRate s = resData[q.Key];
                    mediaDic.Add(q.Key, new Tuple<RequestAddressErrorRate, ResponseAddressErrorRate>(q.Value, s));
                }
            }
            // Delay(0) returns an already-completed task, so this await finishes at once and Setup
            // in effect runs synchronously.
            await System.Threading.Tasks.Task.Delay(0);
        }

        /// <summary>
        /// RequestAndResponse
        /// </summary>
        /// <param name="reqData">requestdata</param>
        /// <param name="resData">responsedata</param>
        /// <returns></returns>
        public async System.Threading.Tasks.Task RequestAndResponse(
            Dictionary<string, AutoRetryRequestData> reqData,
            Dictionary<string, ResponseData> resData)
        {
            try
            {
                /* Startの判定条件はない */
                uint retryCount = 0;
                // The two PSN offsets grow independently: a deceleration retry moves only the
                // record PSN, and an Stw retry moves only the unrecorded PSN. retryCount is
                // shared, so at most RetryMax retries happen across both checks combined, which
                // means at most six passes.
                uint recordPsnIncre = 0;
                uint unrecordPsnIncre = 0;

                // Only the first key of reqData is used. An empty dictionary throws here, and a
                // key never passed to Setup throws KeyNotFoundException on the next line; both are
                // wrapped by the outer catch.
                string mediaName = reqData.Keys.First();
                RequestAddressErrorRate mediaReq = mediaDic[mediaName].Item1;
                ResponseAddressErrorRate mediaRes = mediaDic[mediaName].Item2;

                while (true)
                {
                    /* Get Param */
                    bool isAutoRetry = reqData[mediaName].IsAutoRetry;
                    // Parameters are re-read on every pass, but only the two PSN starts change
                    // between passes, through the increments. Only the first converted byte of
                    // SpeedType is kept.
                    byte speedType = mediaReq.SpeedType.HexChange2Byte().First();
                    byte[] speed = mediaReq.Speed.HexChange2Byte();

                    // PSN strings are parsed as hexadecimal. For example, StartPsnRecord
                    // "00200000" after one deceleration retry gives 0x00200000 + 32 = 0x00200020.
                    uint startPsnRecord = Convert.ToUInt32(mediaReq.StartPsnRecord, 16) + recordPsnIncre;
                    uint startPsnUnRecord = Convert.ToUInt32(mediaReq.StartPsnUnRecord, 16) + unrecordPsnIncre;
                    {
                        // On a little-endian host, Reverse puts the most significant byte first,
                        // so the logged PSN reads in the same order as the number. It is
                        // overwritten on every pass, so the log keeps the last attempted PSN.
                        dataLogDic[DataLogKey.Psn][2] = "0x" + BitConverter.GetBytes(startPsnRecord).Reverse().ToArray().ToByteString().ToString();
                    }
                    byte[] measurementRubNum = mediaReq.MeasurementRubNum.HexChange2Byte();

                    /* Calc Param */
                    UInt32 lbaRecord;
                    {
                        const uint SL0 = 0x0012_0000;
                        const uint DL0 = 0x0012_0000;
                        const uint DL1 = 0x0085_1800;
                        const uint TL0 = 0x0014_0000;
                        const uint TL1 = 0x020A_C800;
                        const uint TL2 = 0x0232_C800;
                        const uint QL0 = 0x0014_0000;
                        const uint QL1 = 0x021F_2800;
                        const uint QL2 = 0x0247_2800;
                        const uint QL3 = 0x0452_5000;
                        // The medium name picks the offset subtracted from the record PSN to get
                        // the LBA: first a layer-count tag (SL, DL, TL or QL), then a layer tag L0
                        // to L3 within it. For example, a name containing "TL" and "L1" with PSN
                        // 0x020AC900 gives LBA 0x100. Any name matching no listed combination
                        // throws FormatException before any command is sent.
                        if (mediaName.Contains("SL"))
                        {
                            // Any name containing "SL" uses SL0 whatever layer tag it carries. The
                            // subtraction is unsigned, so a PSN below the offset wraps to a large
                            // value in an unchecked context.
                            lbaRecord = startPsnRecord - SL0;
                        }
                        else if (mediaName.Contains("DL"))
                        {
                            if (mediaName.Contains("L0"))
                            {
                                lbaRecord = startPsnRecord - DL0;
                            }
                            else if (mediaName.Contains("L1"))
                            {
                                lbaRecord = startPsnRecord - DL1;
                            }
                            else
                            {
                                throw new FormatException("This media can not be used. Media name : " + mediaName);
                            }
                        }
                        else if (mediaName.Contains("TL"))
                        {
                            if (mediaName.Contains("L0"))
                            {
                                lbaRecord = startPsnRecord - TL0;
                            }
                            else if (mediaName.Contains("L1"))
                            {
                                lbaRecord = startPsnRecord - TL1;
                            }
                            else if (mediaName.Contains("L2"))
                            {
                                lbaRecord = startPsnRecord - TL2;
                            }
                            else
                            {
                                throw new FormatException("This media can not be used. Media name : " + mediaName);
                            }
                        }
                        else if (mediaName.Contains("QL"))
                        {
                            if (mediaName.Contains("L0"))
                            {
                                lbaRecord = startPsnRecord - QL0;
                            }
                            else if (mediaName.Contains("L1"))
                            {
                                lbaRecord = startPsnRecord - QL1;
                            }
                            else if (mediaName.Contains("L2"))
                            {
                                lbaRecord = startPsnRecord - QL2;
                            }
                            else if (mediaName.Contains("L3"))
                            {
                                lbaRecord = startPsnRecord - QL3;
                            }
                            else
                            {
                                throw new FormatException("This media can not be used. Media name : " + mediaName);
                            }
                        }
                        else
                        {
                            throw new FormatException("This media can not be used. Media name : " + mediaName);
                        }
                    }

                    /* SetReadSpeed */
                    {
                        // Because continue jumps to the top of the loop, a retry repeats the whole
                        // sequence from here, including this speed setting.
                        JigLogManager.Instance.SetInfoAsync("SIE SET READ SPEED. "
                            + "SpeedType : " + speedType.ToString("X2")
                            + " / Speed : " + speed.ToByteString());

                        SieSetReadSpeed cdb = new SieSetReadSpeed();

                        /* 要求データ作成 */
                        SieSetReadSpeed.RequestData reqCdbData = new SieSetReadSpeed.RequestData
                        {
                            SpeedType = speedType,
                            Speed = speed
                        };
                        reqCdbData = cdb.GetRequestCdbData(reqCdbData);

                        /* 要求データをMose用に変換 */
                        DiagIf.DriveAtapiCommandRequestData reqMoseData = CdbRequestToDiagRequest(reqCdbData);

                        /* CDB送信 */
                        await DiagIf.TransportDriveAtapiCommand(reqMoseData);
                    }

                    /* Exec Read */
                    {
                        JigLogManager.Instance.SetInfoAsync("READ10. "
                            + "PSN : " + startPsnRecord.ToString("X8")
                            + " / LBA : " + lbaRecord.ToString("X8"));

                        // The transfer length 0x0020 below equals RetryRecordRadix, so a
                        // deceleration retry moves the read start by exactly one transfer length.
                        Read cdb = new Read();

                        /* 要求データ作成 */
                        Read.RequestData reqCdbData = new Read.RequestData
                        {
                            LogicalBlockAddress = lbaRecord.ToBytes(),
                            TransferLength = new byte[] { 0x00, 0x20}
                        };
                        reqCdbData = cdb.GetRequestCdbData(reqCdbData);

                        /* 要求データをMose用に変換 */
                        DiagIf.DriveAtapiCommandRequestData reqMoseData = CdbRequestToDiagRequest(reqCdbData);

                        /* CDB送信 */
                        await DiagIf.TransportDriveAtapiCommand(reqMoseData);
                    }

                    /* Get Access Time */
                    {
                        JigLogManager.Instance.SetInfoAsync("Get Access Time.");

                        // Sent right after the read; only the first byte of its deceleration
                        // result is judged, against 0x00.
                        GetAccessTime accessTime = new GetAccessTime();
                        /* 要求データ作成 */
                        GetAccessTime.RequestData reqCdbData = accessTime.GetRequestCdbData();
                        /* 要求データをMose用に変換 */
                        DiagIf.DriveAtapiCommandRequestData reqMoseData = CdbRequestToDiagRequest(reqCdbData);
                        /* CDB送信 */
                        DiagIf.DriveAtapiCommandResponseData resMoseData = await DiagIf.TransportDriveAtapiCommand(reqMoseData);
                        /* データ解析、結果返却 */
                        GetAccessTime.ResponseData cdbResData = accessTime.ExtractResponseCdbData(resMoseData.TransferData);

                        byte resultInfo = cdbResData.DecelerationData.ResultData[0];
                        const byte spec = 0x00;
                        string lMsg = mediaName + " Deceleration "
                            + resultInfo.ToString("X2")
                            + " [SPEC " + spec.ToString("X2") + "]";

                        if (resultInfo != spec)
                        {
                            // A non-zero deceleration byte leads to a retry with the record PSN
                            // shifted, unless auto retry is off or retryCount has reached
                            // RetryMax. For example, with auto retry on, five failures in a row
                            // leave retryCount at 5 and the sixth throws.
                            if ((isAutoRetry == true) && (retryCount < RetryMax))
                            {
                                JigLogManager.Instance.SetInfoAsync("Retry " + lMsg);
                                recordPsnIncre += RetryRecordRadix;
                                JigLogManager.Instance.SetInfoAsync(
                                    string.Format("Auto Retry Execute. [RetryCount : {0} -> {1}]", retryCount, (retryCount + 1)));
                                retryCount++;
                                continue;
                            }
                            else
                            {
                                JigLogManager.Instance.SetErrorAsync("NG " + lMsg);
                                try
                                {
                                    lMsg = string.Format("Auto Retry Error. [RetryCount : {0} / AutoRetry : {1}]", retryCount, isAutoRetry);
                                    JigLogManager.Instance.SetErrorAsync(lMsg);
                                    // The ArgumentException is caught just below and becomes the
                                    // inner exception of a JigCustomException that carries a
                                    // spec-NG type and a dialog message built from the measured
                                    // and spec values.
                                    throw new ArgumentException(lMsg);
                                }
                                catch (Exception ex)
                                {
                                    JigCustomException nEx = new JigCustomException(ex, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                                    nEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName((typeof(TransportDriveAtapiCommand))));
                                    (string, string) xTu = JigNgDialogMsgMaker.Common.SpecJudge("Deceleration", resultInfo.ToString("X2"), spec.ToString("X2"));
                                    nEx.AddNgDialogIndividualMessage(xTu.Item1, xTu.Item2, true);
                                    // Leaves the loop; the outer catch then calls UpdateAllRetry
                                    // and wraps this exception once more.
                                    throw nEx;
                                }
                            }
                        }
                        JigLogManager.Instance.SetInfoAsync("OK " + lMsg);
                    }

                    JigLogManager.Instance.SetInfoAsync("Spindle Wait 300ms.");
                    await System.Threading.Tasks.Task.Delay(300);

                    /* Stw Measurement */
                    {
                        JigLogManager.Instance.SetInfoAsync("Stw Measurement. "
                            + "PSN : " + startPsnUnRecord.ToString("X8"));

                        // Measures at the unrecorded PSN, which only Stw retries move, with the
                        // sampling count taken from MeasurementRubNum.
                        MeasureAdip stwMeasurement = new MeasureAdip();

                        /* 要求データ作成 */
                        MeasureAdip.RequestData reqCdbData = new MeasureAdip.RequestData
                        {
                            Mode = MeasureAdip.RequestData.MeasureMode.STW,
                            Address = startPsnUnRecord.ToBytes(),
                            SamplingCount = measurementRubNum
                        };
                        reqCdbData = stwMeasurement.GetRequestCdbData(reqCdbData);

                        /* 要求データをMose用に変換 */
                        DiagIf.DriveAtapiCommandRequestData reqMoseData = CdbRequestToDiagRequest(reqCdbData);

                        /* CDB送信 */
                        DiagIf.DriveAtapiCommandResponseData resMoseData = await DiagIf.TransportDriveAtapiCommand(reqMoseData);

                        /* データ解析、結果返却 */
                        MeasureAdip.ResponseData cdbResData = stwMeasurement.ExtractResponseCdbData(resMoseData.TransferData);

                        {
                            /* 測定結果を厳密に判定する必要がある為、判定結果がOkかどうかも判定条件に加える */
                            string lMsg = mediaName + " Stw Measurement. "
                                + "Result : " + cdbResData.ResultData.ResultData[0].ToString("X2")
                                + cdbResData.ResultData.ResultData[1].ToString("X2");

                            // A result that differs from ResultOk fails at once with no retry,
                            // whatever isAutoRetry says. It is reported as a CDB response-data NG
                            // together with the result bytes.
                            if (cdbResData.ResultData.ResultData.SequenceEqual(ResultOk) != true)
                            {
                                try
                                {
                                    JigLogManager.Instance.SetErrorAsync("NG " + lMsg);
                                    throw new FormatException("NG " + lMsg);
                                }
                                catch (Exception ex)
                                {
                                    JigCustomException nEx = new JigCustomException(ex, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                                    nEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName((typeof(TransportDriveAtapiCommand))));
                                    nEx.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                                    (string, string) xTu = JigNgDialogMsgMaker.Drive.CdbCommandResult(cdbResData.ResultData.ResultData);
                                    nEx.AddNgDialogIndividualMessage(xTu.Item1, xTu.Item2, true);
                                    throw nEx;
                                }
                            }

                        }

                        // Each count is a 16-bit big-endian value built from bytes 2 and 3 of its
                        // field, so bytes 0x01 and 0x2C give 300. The ErrorCount value becomes
                        // correctNum and the PaaCount value becomes unCorrectNum.
                        int ec0 = cdbResData.ErrorCount.ResultData[2];
                        int ec1 = cdbResData.ErrorCount.ResultData[3];
                        int pa0 = cdbResData.PaaCount.ResultData[2];
                        int pa1 = cdbResData.PaaCount.ResultData[3];

                        ushort correctNum = (ushort)(ec0 << 8 | ec1);
                        ushort unCorrectNum = (ushort)(pa0 << 8 | pa1);

                        dataLogDic[DataLogKey.StwCorrectNum][2] = correctNum.ToString();
                        dataLogDic[DataLogKey.StwUncorrectNum][2] = unCorrectNum.ToString();

                        uint measNum = measurementRubNum.ToUInt32();
                        // Each unCorrectNum count weighs 15 times a correctNum count, and the sum
                        // is divided by measNum × 3 × 15. For example, 90, 2 and 100 give (90 +
                        // 30) / 4500 ≈ 0.0267. Dividing by a zero measNum does not throw: non-zero
                        // counts give infinity, which fails the check below, while zero counts
                        // give NaN, which passes it.
                        double addressErrorRate = ((double)correctNum + (double)unCorrectNum * 15) / ((double)measNum * 3 * 15);

                        dataLogDic[DataLogKey.AddErrRate][2] = addressErrorRate.ToString();

                        double resAer = Convert.ToDouble(mediaRes.Stw);
                        string msg = string.Format("{0} Stw Measurement AddressErrorRate {1} [SPEC Max {2}]",
                            mediaName,
                            addressErrorRate,
                            resAer);

                        // Only a rate strictly above the maximum fails; equality passes. A failure
                        // retries with the unrecorded PSN advanced by RetryUnRecordRadix, or
                        // throws once auto retry is off or retries are used up.
                        if (addressErrorRate > resAer)
                        {
                            if ((isAutoRetry == true) && (retryCount < RetryMax))
                            {
                                JigLogManager.Instance.SetInfoAsync("Retry " + msg);
                                unrecordPsnIncre += RetryUnRecordRadix;
                                JigLogManager.Instance.SetInfoAsync(
                                    string.Format("Auto Retry Execute. [RetryCount : {0} -> {1}]", retryCount, (retryCount + 1)));
                                retryCount++;
                                continue;
                            }
                            else
                            {
                                JigLogManager.Instance.SetErrorAsync("NG " + msg);
                                try
                                {
                                    msg = string.Format("Auto Retry Error. [RetryCount : {0} / AutoRetry : {1}]", retryCount, isAutoRetry);
                                    JigLogManager.Instance.SetErrorAsync(msg);
                                    throw new ArgumentException(msg);
                                }
                                catch (Exception ex)
                                {
                                    JigCustomException nEx = new JigCustomException(ex, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                                    nEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName((typeof(TransportDriveAtapiCommand))));
                                    (string, string) xTu = JigNgDialogMsgMaker.Common.SpecJudge("Stw", addressErrorRate.ToString(), resAer.ToString());
                                    nEx.AddNgDialogIndividualMessage(xTu.Item1, xTu.Item2, true);
                                    throw nEx;
                                }
                            }
                        }
                        JigLogManager.Instance.SetInfoAsync("OK " + msg);
                    }

                    // Reached only when both checks pass; every other way out of the loop is an
                    // exception.
                    break;
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the JigCustomException built above, is wrapped in a new
                // JigCustomException after UpdateAllRetry runs.
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(ex);
            }
            finally
            {
                // Runs on success and failure alike. dataLogDic is an instance field and is never
                // reset, so entries not reached in this call keep the value from an earlier call,
                // or "-" on the first call.
                foreach (var lPair in dataLogDic)
                {
                    // The key name joins the class name, the first key of resData and the entry
                    // name, for example "AddressErrorRate DL_L0_PSN" for a key "DL_L0".
                    DriveFtDataLog.Instance.Store(new DriveFtDataLog.StoreProcess()
                    {
                        KeyName = GetType().Name + " " + resData.Keys.First() + "_" + lPair.Value[0],
                        KeyType = lPair.Value[1],
                        Value = lPair.Value[2]
                    });
                }
            }
        }
    }
}
