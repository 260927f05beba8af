/*
 * Runs a DVD disc-detection study on the drive at up to three sled offsets, converts the returned
 * timing, level and temperature words into derived values, and checks them against min/max limits
 * from resData. RequestAndResponse drives the loop. Each pass sends a DiscDetStudy CDB through
 * DiagIf, checks its result code, fills dataLogDic, and calls JudgeMax/JudgeMin, which add
 * failures to a shared judge list. A pass with no failures ends the loop; otherwise auto-retry
 * moves on to the next offset or a spec error is thrown. dataLogDic is reset at the start and
 * written out by StoreDataLog in finally, so the data log is stored on success and failure and
 * holds the values of the last attempted offset.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonDrive;
using LanteVo.Common.Log;
using LanteVo.Command.Cdb;
using LanteVo.Command.Diag;
using LanteVo.Command.Diag.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static LanteVo.Common.JigCustomException;
using static LanteVo.Common.JigNgDialogMsgMaker;

namespace LanteVo.Command.Drive
{
    internal class DvdDiscJudgeAdjust : DriveBase
    {
        #region Constant
        /// <summary>
        /// DVD_PI_NUM Key name.
        /// </summary>
        private const string KeyDvdPiNum = "DVD_PI_NUM";

        /// <summary>
        /// DVD_FE_NUM Key name.
        /// </summary>
        private const string KeyDvdFeNum = "DVD_FE_NUM";

        /// <summary>
        /// DiscDet_Tim Key name.
        /// </summary>
        private const string KeyDiscDetTim = "DiscDet_Tim";

        /// <summary>
        /// Surface_Lv Key name.
        /// </summary>
        private const string KeySurfaceLv = "Surface_Lv";

        /// <summary>
        /// DVD_DD_TEMP Key name.
        /// </summary>
        private const string KeyDvdDdTemp = "DVD_DD_TEMP";

        /// <summary>
        /// DiscDetTim calculation coefficient.
        /// </summary>
        private const float DiscDetTimCoefficientTime = 0.00283f;

        /// <summary>
        /// SurfaceLv calculation coefficient.
        /// </summary>
        private const int SurfaceLvCoefficient1 = 2800;

        /// <summary>
        /// SurfaceLv calculation coefficient.
        /// </summary>
        private const int SurfaceLvCoefficientV = 65536;

        #endregion

        #region Private Field
        /// <summary>
        /// Sled offsets tried in list order, one per attempt. Its Count also caps the retries at
        /// Count - 1, so adding an entry adds one attempt.
        /// </summary>
        private readonly List<byte[]> sledOffsetList = new List<byte[]>
        {
            new byte[] { 0x00, 0x00 },
            new byte[] { 0x00, 0xD5 },
            new byte[] { 0x01, 0xAA },
        };

        /// <summary>
        /// Each value is { data-log key name, unit tag, value }. Only index 2 changes: it is reset
        /// to "-" at the start of each call and filled as results arrive, and StoreDataLog reads
        /// all three.
        /// </summary>
        private Dictionary<DataLogKey, string[]> dataLogDic = new Dictionary<DataLogKey, string[]>()
        {
            { DataLogKey.SledOffset , new []{ "DVD_Distinction_DVD_SLED_Offset", "[hex]", "-" } },
            { DataLogKey.DvdFeNum   , new []{ "DVD_Distinction_DVD_FE_NUM", "[dec]", "-" }     },
            { DataLogKey.DvdPiNum   , new []{ "DVD_Distinction_DVD_PI_NUM", "[dec]", "-" }     },
            { DataLogKey.DvdFeTime0 , new []{ "DVD_Distinction_DVD_FE_TIME0", "[dec]", "-" }   },
            { DataLogKey.DvdPiTime0 , new []{ "DVD_Distinction_DVD_PI_TIME0", "[dec]", "-" }   },
            { DataLogKey.DvdPiLv0   , new []{ "DVD_Distinction_DVD_PI_LV0", "[dec]", "-" }     },
            { DataLogKey.DvdDdTemp  , new []{ "DVD_Distinction_DVD_DD_TEMP", "[dec]", "-" }    },
            { DataLogKey.DiscDetTim , new []{ "DVD_Distinction_DiscDet_Tim", "[ms]", "-" }     },
            { DataLogKey.SurfaceLv  , new []{ "DVD_Distinction_Surface_Lv", "[mV]", "-" }      },
        };

        /// <summary>
        /// DataLogKey
        /// </summary>
        private enum DataLogKey { SledOffset, DvdFeNum, DvdPiNum, DvdFeTime0, DvdPiTime0, DvdPiLv0, DvdDdTemp, DiscDetTim, SurfaceLv }
        #endregion

        #region Public Method
        /// <summary>
        /// Constructor
        /// </summary>
        public DvdDiscJudgeAdjust(DiagCommand diagCommand) : base(diagCommand)
        {

        }
        #endregion

        #region Private Method
        /// <summary>
        /// reqData must contain "AutoRetry" and resData must contain all five judge keys, or the
        /// indexer throws KeyNotFoundException. Any exception leaving the try is wrapped in a new
        /// JigCustomException, including the JigCustomException instances built inside.
        /// </summary>
        public async Task RequestAndResponse(Dictionary<string, AutoRetryRequestData> reqData, Dictionary<string, ResponseDiscJudgeAdjust> resData)
        {
            string cname = this.GetType().Name;
            string mname = "RequestAndResponse";

            JigLogManager.Instance.SetInfoAsync($"{cname}.{mname} Start");

            try
            {
                foreach (var item in this.dataLogDic)
                {
                    // Clears the previous call's values so they cannot reach this call's data log.
                    // Entries the run never reaches, for example after an early command error, are
                    // stored as "-".
                    item.Value[2] = "-";
                }

                int countRetry = 0;
                // When this is false, the first offset that fails any limit throws at once.
                var isAutoRetry = reqData["AutoRetry"].IsAutoRetry;
                foreach (var offest in this.sledOffsetList)
                {
                    DiscDetStudy discDetStudy = new DiscDetStudy();
                    DiscDetStudy.RequestData cdbRequest = new DiscDetStudy.RequestData
                    {
                        MediaType = 0x01,
                        SwingCount = 0x05,
                        FeNums = 0x01,
                        PiNums = 0x00,
                        VepWrite = 0x01,
                        SledOffset = offest
                    };

                    // The returned request carries the built CDB bytes and replaces cdbRequest
                    // before it is converted for the diag transport.
                    cdbRequest = discDetStudy.GetRequestCdbData(cdbRequest);

                    var diagRequest = this.CdbRequestToDiagRequest(cdbRequest);
                    var diagResponse = await DiagIf.TransportDriveAtapiCommand(diagRequest);

                    // Recorded before the result check, so the offset of a failing command is
                    // still stored by the finally block.
                    this.dataLogDic[DataLogKey.SledOffset][2] = offest.ToByteString();

                    JigLogManager.Instance.SetInfoAsync($"Sled offset: {offest.ToByteString()}");
                    DiscDetStudy.ResponseData cdbResponse = discDetStudy.ExtractResponseCdbData(diagResponse.TransferData);
                    // A result code other than ResultOk is a command error, not a spec failure. It
                    // throws without trying the next offset.
                    if (!cdbResponse.ResultData.ResultData.SequenceEqual(ResultOk))
                    {
                        // The FormatException is thrown and caught only so it can become the inner
                        // exception of a JigCustomException that carries NG dialog entries for the
                        // CDB command name and its result code.
                        try
                        {
                            string message = $"DISC DET Study command error. Result: {cdbResponse.ResultData.ResultData.ToByteString()}";
                            JigLogManager.Instance.SetErrorAsync(message);
                            throw new FormatException(message);
                        }
                        catch (Exception ex)
                        {
                            var exception = new JigCustomException(ex, JigCustomException.CommandType.CDB, NgTypeIndex.CommandResponseDataNg);
                            exception.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                            exception.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);

                            var (command, result) = JigNgDialogMsgMaker.Drive.CdbCommandResult(cdbResponse.ResultData.ResultData);
                            exception.AddNgDialogIndividualMessage(command, result, true);

                            throw exception;
                        }
                    }

                    (bool, List<(string, string)>) judge = (true, new List<(string, string)>());
                    
                    // FE and PI counts are single bytes read with First(), which throws
                    // InvalidOperationException if the array is empty.
                    var fe = cdbResponse.DvdFeNumData.ResultData;
                    var pi = cdbResponse.DvdPiNumData.ResultData;
                    // Two response bytes combined big-endian: bytes { 0x01, 0x2C } give 300. The
                    // same pattern is used for PI_TIME0, PI_LV0 and DD_TEMP.
                    var feTime0 = (UInt16)((cdbResponse.DvdFeTime0Data.ResultData[0] << 8) | cdbResponse.DvdFeTime0Data.ResultData[1]);
                    JigLogManager.Instance.SetInfoAsync($"DVD_FE_TIME0: {feTime0}");

                    var piTime0 = (UInt16)((cdbResponse.DvdPiTime0Data.ResultData[0] << 8) | cdbResponse.DvdPiTime0Data.ResultData[1]);
                    JigLogManager.Instance.SetInfoAsync($"DVD_PI_TIME0: {piTime0}");

                    var piLv0 = (UInt16)((cdbResponse.DvdPiLv0Data.ResultData[0] << 8) | cdbResponse.DvdPiLv0Data.ResultData[1]);
                    JigLogManager.Instance.SetInfoAsync($"DVD_PI_LV0: {piLv0}");

                    var ddTemp = (UInt16)((cdbResponse.DvdDdTemp.ResultData[0] << 8) | cdbResponse.DvdDdTemp.ResultData[1]);
                    JigLogManager.Instance.SetInfoAsync($"DVD_DD_TEMP: {ddTemp}");
                    // Integer arithmetic until the float coefficient. The difference is an int and
                    // is negative if piTime0 exceeds feTime0, and / 2 truncates. Example: feTime0
                    // 1000, piTime0 201 gives 799 / 2 = 399, * 3 = 1197, * 0.00283 ≈ 3.387.
                    double discDetTim = ((feTime0 - piTime0) / 2 * 3 * DiscDetTimCoefficientTime);
                    // Fully integer arithmetic, truncated before conversion to double. Example:
                    // piLv0 32768 gives 32768 * 2800 = 91,750,400, / 65536 = 1400.
                    double surfaceLv = (piLv0 * SurfaceLvCoefficient1 / SurfaceLvCoefficientV);

                    this.dataLogDic[DataLogKey.DvdFeNum][2] = fe.First().ToString();
                    this.dataLogDic[DataLogKey.DvdPiNum][2] = pi.First().ToString();
                    this.dataLogDic[DataLogKey.DvdFeTime0][2] = feTime0.ToString();
                    this.dataLogDic[DataLogKey.DvdPiTime0][2] = piTime0.ToString();
                    this.dataLogDic[DataLogKey.DvdPiLv0][2] = piLv0.ToString();
                    this.dataLogDic[DataLogKey.DvdDdTemp][2] = ddTemp.ToString();
                    this.dataLogDic[DataLogKey.DiscDetTim][2] = discDetTim.ToString();
                    this.dataLogDic[DataLogKey.SurfaceLv][2] = surfaceLv.ToString();

                    // An empty Max or Min skips that limit. byte.Parse throws on non-numeric text
                    // or values above 255, and that aborts the whole method.
                    if (!string.IsNullOrEmpty(resData[KeyDvdFeNum].Max))
                    {
                        this.JudgeMax(KeyDvdFeNum, fe.First(), byte.Parse(resData[KeyDvdFeNum].Max), ref judge);
                    }
                    if (!string.IsNullOrEmpty(resData[KeyDvdFeNum].Min))
                    {
                        this.JudgeMin(KeyDvdFeNum, fe.First(), byte.Parse(resData[KeyDvdFeNum].Min), ref judge);
                    }

                    if (!string.IsNullOrEmpty(resData[KeyDvdPiNum].Max))
                    {
                        this.JudgeMax(KeyDvdPiNum, pi.First(), byte.Parse(resData[KeyDvdPiNum].Max), ref judge);
                    }
                    if (!string.IsNullOrEmpty(resData[KeyDvdPiNum].Min))
                    {
                        this.JudgeMin(KeyDvdPiNum, pi.First(), byte.Parse(resData[KeyDvdPiNum].Min), ref judge);
                    }

                    if (!string.IsNullOrEmpty(resData[KeyDvdDdTemp].Max))
                    {
                        // Temperature limits are parsed as UInt16 to match ddTemp, because
                        // CompareTo needs both operands of the same type T.
                        this.JudgeMax(KeyDvdDdTemp, ddTemp, UInt16.Parse(resData[KeyDvdDdTemp].Max), ref judge);
                    }
                    if (!string.IsNullOrEmpty(resData[KeyDvdDdTemp].Min))
                    {
                        this.JudgeMin(KeyDvdDdTemp, ddTemp, UInt16.Parse(resData[KeyDvdDdTemp].Min), ref judge);
                    }

                    // DiscDetTim and SurfaceLv limits are parsed as double and compared against
                    // the derived values.
                    if (!string.IsNullOrEmpty(resData[KeyDiscDetTim].Max))
                    {
                        this.JudgeMax(KeyDiscDetTim, discDetTim, double.Parse(resData[KeyDiscDetTim].Max), ref judge);
                    }
                    if (!string.IsNullOrEmpty(resData[KeyDiscDetTim].Min))
                    {
                        this.JudgeMin(KeyDiscDetTim, discDetTim, double.Parse(resData[KeyDiscDetTim].Min), ref judge);
                    }

                    if (!string.IsNullOrEmpty(resData[KeySurfaceLv].Max))
                    {
                        this.JudgeMax(KeySurfaceLv, surfaceLv, double.Parse(resData[KeySurfaceLv].Max), ref judge);
                    }
                    if (!string.IsNullOrEmpty(resData[KeySurfaceLv].Min))
                    {
                        this.JudgeMin(KeySurfaceLv, surfaceLv, double.Parse(resData[KeySurfaceLv].Min), ref judge);
                    }

                    // judge.Item2 gathers every failed limit for this offset. An empty list means
                    // pass, and the remaining offsets are skipped.
                    if (judge.Item2.Count == 0)
                    {
                        break;
                    }
                    else if (isAutoRetry && countRetry < this.sledOffsetList.Count - 1)
                    {
                        // With three offsets, failures at countRetry 0 and 1 retry. On the third
                        // offset countRetry is 2, which is not below Count - 1 = 2, so that
                        // failure falls through to the error branch.
                        JigLogManager.Instance.SetInfoAsync($"Auto Retry Execute. [RetryCount : {countRetry} -> {countRetry + 1}]");
                        countRetry++;
                    }
                    else
                    {
                        // Builds a spec-NG exception that lists every failed limit of the final
                        // attempt as a separate dialog message.
                        try
                        {
                            string message = $"Auto Retry Error. [RetryCount : {countRetry} / AutoRetry : {isAutoRetry}]";
                            JigLogManager.Instance.SetErrorAsync(message);
                            throw new ArgumentException(message);
                        }
                        catch (Exception ex)
                        {
                            var exception = new JigCustomException(ex, CommandType.MoseDiag, NgTypeIndex.SpecNg);
                            exception.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));

                            foreach (var (command, result) in judge.Item2)
                            {
                                exception.AddNgDialogIndividualMessage(command, result, true);
                            }

                            throw exception;
                        }
                    }
                }

                // Reached only after an offset passes, because every failing path either continues
                // the loop or throws.
                await this.LogSense(string.Empty, new LogSense().LogPageCode, LogFullSize);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
            finally
            {
                // Runs after success or failure, so the data log always gets one entry per
                // dataLogDic item.
                this.StoreDataLog();
            }
        }

        /// <summary>
        /// A value equal to max passes and only a strictly greater value fails. A failure adds a
        /// SpecJudge entry to judge.Item2 and logs an error. Item1 of judge is never changed here.
        /// </summary>
        private void JudgeMax<T>(string itemName, T result, T max, ref (bool, List<(string, string)>) judge) where T : IComparable
        {
            if (!string.IsNullOrEmpty(max.ToString()))
            {
                if (result.CompareTo(max) > 0)
                {
                    var message = $"\"{itemName}\" exceeds the maximum value.";
                    judge.Item2.Add(JigNgDialogMsgMaker.Common.SpecJudge(itemName, result.ToString(), $"Max {max.ToString()}"));
                    JigLogManager.Instance.SetErrorAsync(message);
                }
                else
                {
                    JigLogManager.Instance.SetInfoAsync($"\"{itemName}\" max judge PASS. Value : [{result.ToString()}] / Judge : [{max.ToString()}]");
                }
            }
        }

        /// <summary>
        /// Mirror of JudgeMax: equal to min passes, a strictly smaller value adds a SpecJudge entry
        /// to judge.Item2.
        /// </summary>
        private void JudgeMin<T>(string itemName, T result, T min, ref (bool, List<(string, string)>) judge) where T : IComparable
        {
            if (!string.IsNullOrEmpty(min.ToString()))
            {
                if (result.CompareTo(min) < 0)
                {
                    var message = $"\"{itemName}\" is below the minimum  value.";
                    judge.Item2.Add(JigNgDialogMsgMaker.Common.SpecJudge(itemName, result.ToString(), $"Min {min.ToString()}"));
                    JigLogManager.Instance.SetErrorAsync(message);
                }
                else
                {
                    JigLogManager.Instance.SetInfoAsync($"\"{itemName}\" min judge PASS. Value : [{result.ToString()}] / Judge : [{min.ToString()}]");
                }
            }
        }


        /// <summary>
        /// Turns each dataLogDic entry into one DriveDataLog record using name, unit and current
        /// value.
        /// </summary>
        private void StoreDataLog()
        {
            foreach (var item in this.dataLogDic)
            {
                DriveDataLog.StoreProcess dataLog = new DriveDataLog.StoreProcess
                {
                    KeyName = item.Value[0],
                    KeyType = item.Value[1],
                    Value = item.Value[2]
                };

                DriveDataLog.Instance.Store(dataLog);
            }
        }
        #endregion
    }
}
