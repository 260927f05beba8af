/*
 * Runs a per-media calibration sequence on an optical drive by sending ATAPI CDBs through DiagIf,
 * then records the results. Setup must run first so that mediaDic holds the request parameters for
 * each media. RequestAndResponse then walks the media names in its own reqData and looks each one
 * up in mediaDic. For each media it sets the read speed, reads 32 blocks at a position derived
 * from the PSN and checks the access-time deceleration byte, retrying at shifted positions. After
 * a pause it sends Heroic, rough and fine FB/SA adjustment and tilt adjustment, storing decoded
 * values in dataLogDic, which the finally block writes to DriveFtDataLog whether or not the run
 * succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using LanteVo.Command.Cdb;
using LanteVo.Command.Diag;
using LanteVo.Command.Diag.Interface;
using LanteVo.Common;
using LanteVo.Common.Log;

namespace LanteVo.Command.Drive
{
    /// <summary>
    /// Keeps state between calls: mediaDic from Setup, and dataLogDic values that are overwritten
    /// per media and never reset.
    /// </summary>
    class FbSaTiltCal : DriveBase
    {
        public FbSaTiltCal(DiagCommand diagCommand) : base(diagCommand)
        {
        }

        /// <summary>
        /// Highest retryCount allowed; counting starts at 0 and the test is retryCount &gt;
        /// RetryMax, so up to six READ/access-time attempts run per media before the retry error.
        /// </summary>
        private const uint RetryMax = 5;
        /// <summary>
        /// Serves both as the PSN step per retry and as the READ(10) transfer length: attempt n
        /// starts at psn + 32 * n (the third retry starts at psn + 96), so consecutive attempts
        /// cover adjacent 32-block ranges.
        /// </summary>
        private const int PsnRetryOffset = 32;
        /// <summary>
        /// Filled only by Setup; a media name in reqData that is missing here raises
        /// KeyNotFoundException, and calling RequestAndResponse before Setup fails on null, both
        /// wrapped in JigCustomException.
        /// </summary>
        private Dictionary<string, JigJsonDrive.RequestFbSaTiltCal> mediaDic;

        private int OpSerialSize
        {
            get { return 8; }
        }


        /// <summary>
        /// Regex patterns tested against the media name with IsMatch, which is unanchored, so a
        /// pattern can match anywhere in the name. "BD-R_TL" does not match BD-RE_TL or BD-ROM_TL
        /// names, because it needs an underscore right after the R.
        /// </summary>
        readonly Dictionary<string, int> lbaOffsetDic
            = new Dictionary<string, int>
            {
                        {@"BD-ROM_TL.*L0.*",        1048576},
                        {@"BD-ROM_TL.*L1.*",        33474560},
                        {@"BD-ROM_TL.*L2.*",        35571712},
                        {@"BD-R_TL.*L0.*",          1310720},
                        {@"BD-R_TL.*L1.*",          34260992},
                        {@"BD-R_TL.*L2.*",          36882432},
                        {@"BD-RE_TL.*L0.*",         1310720},
                        {@"BD-RE_TL.*L1.*",         34260992},
                        {@"BD-RE_TL.*L2.*",         36882432},
            };

        /// <summary>
        /// Keys into dataLogDic; Psn holds the start PSN of the last READ attempt as 0x-prefixed
        /// big-endian hex, and the others hold decimal strings decoded from the adjustment
        /// responses.
        /// </summary>
        enum DataLogKey
        {
            Psn,
            RoughFb,
            RoughSa,
            Fb,
            Sa,
            Tilt,
        }


        /// <summary>
        /// データログ定義
        ///     キー名: item1
        ///     データタイプ: item2
        ///     値: item3
        /// </summary>
        readonly Dictionary<DataLogKey, string[]> dataLogDic
                    = new Dictionary<DataLogKey, string[]>
                    {
                        {DataLogKey.Psn,        new string[]{ "PSN",    "[hex]",       "-"}},
                        {DataLogKey.RoughFb,    new string[]{ "Rough FB",   "[dec]",      "-"}},
                        {DataLogKey.RoughSa,    new string[]{ "Rough SA",   "[dec]",      "-"}},
                        {DataLogKey.Fb,         new string[]{ "FB", "[dec]",         "-"}},
                        {DataLogKey.Sa,         new string[]{ "SA", "[dec]",         "-"}},
                        {DataLogKey.Tilt,       new string[]{ "TILT", "[dec]",        "-"}},

                    };

        /// <summary>
        /// Stores reqData as mediaDic for RequestAndResponse and does not read resData; the zero
        /// delay completes at once, and any exception is rethrown wrapped in JigCustomException.
        /// </summary>
        public async Task Setup(Dictionary<string, JigJsonDrive.RequestFbSaTiltCal> reqData, Dictionary<string, JigJsonDrive.ResponseData> resData)
        {
            try
            {
                mediaDic = reqData;

                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }

        }


        /// <summary>
        /// Processes media one at a time in reqData key order; any exception stops the remaining
        /// media. resData must hold at least one key, since its first key names every log row in
        /// the finally block.
        /// </summary>
        public async Task RequestAndResponse(Dictionary<string, JigJsonDrive.RequestData> reqData, Dictionary<string, JigJsonDrive.ResponseData> resData)
        {
            string className = GetType().Name;
            string funcName = nameof(RequestAndResponse);

            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            int retryCount = 0;
            try
            {
                foreach (string mediaName in reqData.Keys)
                {
                    // Psn is parsed as hex without a 0x prefix, so "110000" gives 1114112; because
                    // it is parsed into an int, "FFFFFFFF" gives -1.
                    JigJsonDrive.RequestFbSaTiltCal mediaReq = mediaDic[mediaName];
                    //PSN
                    int psn = System.Int32.Parse(mediaReq.Psn, System.Globalization.NumberStyles.AllowHexSpecifier);
                    // Reset per media so each media gets its own retry budget and its first read
                    // starts at the unshifted PSN.
                    retryCount = 0;

                    // Repeats set speed, READ(10) and GET ACCESS TIME; the loop ends only through
                    // the break on a zero deceleration byte or through the retry-limit exception.
                    for (; ; )
                    {
                        #region ZALVIRIO SET READ SPEED
                        JigLogManager.Instance.SetInfoAsync("ZALVIRIO SET READ SPEED.");
                        var zalvirioSetReadSpeed = new ZalvirioSetReadSpeed();

                        var requestData1 = new ZalvirioSetReadSpeed.RequestData
                        {
                            SpeedType = Convert.ToByte(mediaReq.SpeedType, 16),
                            Speed = mediaReq.Speed.HexChange2Byte()
                        };

                        requestData1 = zalvirioSetReadSpeed.GetRequestCdbData(requestData1);


                        var diagRequestData1 = CdbRequestToDiagRequest(requestData1);
                        var diagResponseData1 = await DiagIf.TransportDriveAtapiCommand(diagRequestData1);
                        var responseData1 = zalvirioSetReadSpeed.ExtractResponseCdbData(diagResponseData1.TransferData);
                        #endregion



                        #region READ(10)

                        JigLogManager.Instance.SetInfoAsync("READ(10).");
                        // LBA設定
                        byte[] lba = null;
                        // For a name matching BD-ROM_TL…L0 with psn 1114112 and retryCount 0:
                        // 1114112 - 1048576 = 65536, GetBytes gives 00 00 01 00 on a little-endian
                        // host, and Reverse yields the big-endian LBA 00 01 00 00.
                        foreach (string by in lbaOffsetDic.Keys)
                        {
                            var crc = new Regex(by);
                            // メディア名とマッチしている場合、「PSN値 - LBAオフセット値 = LBA」を算出
                            if (crc.IsMatch(mediaName))
                            {
                                // The retry shift is added before the offset is subtracted, so
                                // each retry moves the LBA by 32; a PSN below the offset yields a
                                // negative int, whose two's-complement bytes are sent unchanged.
                                lba = BitConverter.GetBytes(psn + (PsnRetryOffset * retryCount) - lbaOffsetDic[by]).Reverse().ToArray();
                                // Records the shifted PSN rather than the LBA, so after a run the
                                // Psn row shows where the last READ attempt started.
                                dataLogDic[DataLogKey.Psn][2] = "0x" + BitConverter.GetBytes(psn + (PsnRetryOffset * retryCount)).Reverse().ToArray().ToByteString();
                                // The first matching pattern wins; if several patterns matched,
                                // the dictionary's enumeration order would decide which one.
                                break;
                            }
                        }
                        // Still null means no pattern matched the media name, which ends the run
                        // through the outer catch.
                        if (lba == null)
                        {
                            throw new FormatException("This media can not be used. Media name : " + mediaName);
                        }

                        var read10 = new Read();
                        // The transfer length is the two-byte big-endian value 0x0020, 32 blocks,
                        // the same as the retry step.
                        var requestData2 = new Read.RequestData
                        {
                            LogicalBlockAddress = lba,
                            TransferLength = new byte[] { 0x00, PsnRetryOffset }
                        };

                        // The value logged is the LBA byte array computed above, after the offset
                        // subtraction.
                        JigLogManager.Instance.SetInfoAsync("Start PSN : " + requestData2.LogicalBlockAddress.ToByteString());
                        requestData2 = read10.GetRequestCdbData(requestData2);


                        var diagRequestData2 = CdbRequestToDiagRequest(requestData2);
                        var diagResponseData2 = await DiagIf.TransportDriveAtapiCommand(diagRequestData2);
                        var responseData2 = read10.ExtractResponseCdbData(diagResponseData2.TransferData);
                        #endregion

                        #region GETACCESSTIME

                        #region CDB送受信部
                        JigLogManager.Instance.SetInfoAsync("GET ACCESS TIME.");

                        var getAccessTime = new GetAccessTime();

                        GetAccessTime.RequestData requestData = new GetAccessTime.RequestData();

                        // This GetRequestCdbData overload takes no argument, and its result
                        // replaces the empty RequestData built just before.
                        requestData = getAccessTime.GetRequestCdbData();

                        var diagRequestData = CdbRequestToDiagRequest(requestData);
                        var diagResponseData = await DiagIf.TransportDriveAtapiCommand(diagRequestData);
                        var responseData = getAccessTime.ExtractResponseCdbData(diagResponseData.TransferData);
                        #endregion
                        #region 結果チェック

                        JigLogManager.Instance.SetInfoAsync("Deceleration : " + responseData.DecelerationData.ResultData[0].ToString());

                        // Only the first deceleration byte decides the outcome: 0 ends the loop,
                        // and any other value counts as a retry.
                        if (responseData.DecelerationData.ResultData[0] == 0)
                        {
                            break;
                        }
                        else
                        {
                            retryCount++;
                            // retryCount is int and RetryMax is uint, so the comparison is done as
                            // long; it first fails on the sixth nonzero result, when retryCount
                            // reaches 6, and the ArgumentException is wrapped by the outer catch.
                            if (retryCount > RetryMax)
                            {
                                string msg = "Retry Error. Max over RetryCount : " + RetryMax;
                                JigLogManager.Instance.SetErrorAsync(msg);
                                throw new ArgumentException(msg);
                            }
                            JigLogManager.Instance.SetWarnAsync("Go to retry. Retry count : " + retryCount + ".");
                            continue;
                        }
                        #endregion

                        #endregion
                    }


                    #region プレリードへ行く前にスピンドル安定（回転）待ち（取りこぼし予防）
                    JigLogManager.Instance.SetInfoAsync("Wait 300ms for spindle calm down.");
                    // Runs once per media, only after the access-time check has passed and before
                    // any adjustment command is sent.
                    await Task.Delay(300);
                    #endregion


                    #region HEROIC

                    JigLogManager.Instance.SetInfoAsync("Heroic Control.");
                    HeroicSetting heroic = new HeroicSetting();

                    HeroicSetting.RequestData requestData3 = heroic.GetRequestCdbData();

                    var DiagRequestData3 = CdbRequestToDiagRequest(requestData3);
                    var DiagResponseData3 = await DiagIf.TransportDriveAtapiCommand(DiagRequestData3);
                    HeroicSetting.ResponseData responseData3 = heroic.ExtractResponseCdbData(DiagResponseData3.TransferData);

                    // ResultOk comes from DriveBase; any other result bytes end the run for this
                    // media and for all remaining media.
                    if (!responseData3.ResultData.ResultData.SequenceEqual(ResultOk))
                    {
                        try
                        {
                            string msg = mediaName + " Heroic Setting Operation Error. Operation result : " + responseData3.ResultData.ResultData.ToByteString();
                            JigLogManager.Instance.SetErrorAsync(msg);
                            throw new FormatException(msg);
                        }
                        catch (Exception ex)
                        {
                            // The FormatException is thrown only to be caught here and given CDB
                            // command details; the resulting JigCustomException then reaches the
                            // outer catch, which wraps it again.
                            var cex = new JigCustomException(ex, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                            cex.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                            cex.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                            var (cmdName, resultCode) = JigNgDialogMsgMaker.Drive.CdbCommandResult(responseData3.ResultData.ResultData);
                            cex.AddNgDialogIndividualMessage(cmdName, resultCode, true);
                            throw cex;
                        }
                    }

                    #endregion

                    #region ADJUST FBSA Rough

                    JigLogManager.Instance.SetInfoAsync("FBSA Rough Adjust.");

                    // Rough mode sends zero offsets and PSN 0; the fine FB/SA step and the tilt
                    // step send the parsed PSN, never the retry-shifted one.
                    AdjustFbSa.ResponseData responseData4 = await AdjustFbSa(Cdb.AdjustFbSa.RequestData.ModeT.ModeFbSaCalRough, 0, 0, 0);

                    string retVal;

                    // FB is the first result byte read as signed, so 0xFE gives -2; SA is two
                    // bytes joined high byte first as unsigned, so 0x01 0x2C gives 300, within 0
                    // to 65535.
                    retVal = ((sbyte)responseData4.ResultFb.ResultData.First()).ToString();
                    string roughFb = retVal;

                    retVal = (((responseData4.ResultSa.ResultData[0]) << 8) | (responseData4.ResultSa.ResultData[1])).ToString();
                    string roughSa = retVal;

                    // Stored at once, so the finally block logs these values even if a later step
                    // throws.
                    dataLogDic[DataLogKey.RoughFb][2] = roughFb;
                    dataLogDic[DataLogKey.RoughSa][2] = roughSa;

                    JigLogManager.Instance.SetInfoAsync("Rough FB : " + roughFb);
                    JigLogManager.Instance.SetInfoAsync("Rough SA : " + roughSa);

                    #endregion

                    #region ADJUST FBSA

                    JigLogManager.Instance.SetInfoAsync("FBSA Adjust.");

                    AdjustFbSa.ResponseData responseData5 = await AdjustFbSa(
                                                                                Cdb.AdjustFbSa.RequestData.ModeT.ModeFbSaCalFine,
                                                                                0,
                                                                                0,
                                                                                psn
                                                                                );

                    // Decoded the same way as the rough values, from the fine-mode response.
                    retVal = ((sbyte)responseData5.ResultFb.ResultData.First()).ToString();
                    string fb = retVal;

                    retVal = (((responseData5.ResultSa.ResultData[0]) << 8) | (responseData5.ResultSa.ResultData[1])).ToString();
                    string sa = retVal;

                    dataLogDic[DataLogKey.Fb][2] = fb;
                    dataLogDic[DataLogKey.Sa][2] = sa;

                    JigLogManager.Instance.SetInfoAsync("FB : " + fb);
                    JigLogManager.Instance.SetInfoAsync("SA : " + sa);

                    #endregion

                    #region Tilt

                    JigLogManager.Instance.SetInfoAsync("TILT Adjust.");
                    // Tilt is requested at the unshifted PSN, and its result bytes are converted
                    // with the ToInt32 extension.
                    AdjustTilt.ResponseData responsedata = await AdjustTilt(Cdb.AdjustTilt.RequestData.ModeT.ModePJitterTrackServoOn, psn);
                    retVal = responsedata.ResultTilt.ResultData.ToInt32().ToString();
                    string tilt = retVal;

                    dataLogDic[DataLogKey.Tilt][2] = tilt;

                    JigLogManager.Instance.SetInfoAsync("TILT : " + tilt);

                    #endregion
                }

                return;
            }
            catch (Exception ex)
            {
                // Runs for every failure in the sequence, including the retry limit and the
                // adjustment errors, before the exception is wrapped.
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(ex);

            }
            finally
            {
                #region コマンド毎のログ保存
                // Writes every row, including "-" for values never set; with several media only
                // the last media's values remain, and rows not reached in this call keep values
                // from an earlier media or call.
                var storeStruct = new DriveFtDataLog.StoreProcess();
                foreach (KeyValuePair<DataLogKey, string[]> item in dataLogDic)
                {
                    // 名前 = クラス名 + TestItemName + キー名
                    storeStruct.KeyName = GetType().Name + " " + resData.Keys.First() + " " + item.Value[0];
                    // データタイプ
                    storeStruct.KeyType = item.Value[1];
                    // 値
                    storeStruct.Value = item.Value[2];
                    // ログ保存
                    DriveFtDataLog.Instance.Store(storeStruct);
                }
                #endregion

                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
            }
        }

        /// <summary>
        /// Sends one ADJUST FBSA CDB and returns the response only when its result bytes equal
        /// ResultOk; a JigCustomException passes through unchanged, and any other exception is
        /// wrapped once.
        /// </summary>
        private async Task<AdjustFbSa.ResponseData> AdjustFbSa(AdjustFbSa.RequestData.ModeT mode, byte fbOffset, byte saOffset, int psn)
        {
            try
            {
                var fbsa = new AdjustFbSa();

                var requestData = new AdjustFbSa.RequestData
                {
                    Mode = mode,
                    FbOffset = fbOffset,
                    SaOffset = saOffset,
                    Psn = psn
                };

                requestData = fbsa.GetRequestCdbData(requestData);

                var diagRequestData = CdbRequestToDiagRequest(requestData);
                var diagResponseData = await DiagIf.TransportDriveAtapiCommand(diagRequestData);
                var responseData = fbsa.ExtractResponseCdbData(diagResponseData.TransferData);

                // Same result check as the Heroic step, but the JigCustomException built here
                // leaves through the first catch without being wrapped again.
                if (!responseData.ResultData.ResultData.SequenceEqual(ResultOk))
                {
                    try
                    {
                        string msg = "ADJUST FBSA Rough Operation Error. Operation result : " + responseData.ResultData.ResultData.ToByteString();
                        JigLogManager.Instance.SetErrorAsync(msg);
                        throw new FormatException(msg);

                    }
                    catch (Exception ex)
                    {
                        var jigex = new JigCustomException(ex, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                        jigex.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                        jigex.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                        var (errorMessage, resultCode) = JigNgDialogMsgMaker.Drive.CdbCommandResult(responseData.ResultData.ResultData);
                        jigex.AddNgDialogIndividualMessage(errorMessage, resultCode, true);
                        throw jigex;
                    }
                }

                return responseData;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);

            }
        }
        /// <summary>
        /// Follows the same request, result check and exception handling as AdjustFbSa, with only a
        /// mode and a PSN in the request.
        /// </summary>
        private async Task<AdjustTilt.ResponseData> AdjustTilt(AdjustTilt.RequestData.ModeT mode, int psn)
        {
            try
            {
                var tilt = new AdjustTilt();

                var requestData = new AdjustTilt.RequestData
                {
                    Mode = mode,
                    Psn = psn
                };

                requestData = tilt.GetRequestCdbData(requestData);

                var diagRequestData = CdbRequestToDiagRequest(requestData);
                var diagResponseData = await DiagIf.TransportDriveAtapiCommand(diagRequestData);
                var responseData = tilt.ExtractResponseCdbData(diagResponseData.TransferData);

                if (!responseData.ResultData.ResultData.SequenceEqual(ResultOk))
                {
                    try
                    {
                        string msg = "ADJUST TILT Operation Error. Operation result : " + responseData.ResultData.ResultData.ToByteString();
                        JigLogManager.Instance.SetErrorAsync(msg);
                        throw new FormatException(msg);

                    }
                    catch (Exception ex)
                    {
                        var jigex = new JigCustomException(ex, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                        jigex.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                        jigex.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                        var (errorMessage, resultCode) = JigNgDialogMsgMaker.Drive.CdbCommandResult(responseData.ResultData.ResultData);
                        jigex.AddNgDialogIndividualMessage(errorMessage, resultCode, true);
                        throw jigex;
                    }
                }

                return responseData;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);

            }
        }
    }
}
