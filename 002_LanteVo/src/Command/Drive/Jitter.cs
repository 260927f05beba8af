/*
 * Runs a jitter measurement on one disc layer through diagnostic ATAPI transport, and retries at
 * shifted addresses when auto retry is allowed. Setup must run first: it pairs each media's
 * request spec with its response spec in mediaDic, and RequestAndResponse looks that pair up by
 * the first media name in its request. Each pass converts the start PSN to an LBA using the
 * layer's base, then turns background scanning off, sets the read speed, reads, and checks access
 * deceleration. It then starts heroic control and measures i-MLSE or P-Jitter, chosen by media
 * name, against the spec maximum. Measured values go into dataLogDic, and StoreLog writes them
 * from a finally block, so the log is written whether the pass succeeds or throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using LanteVo.Command.Diag;
using LanteVo.Command.Diag.Interface;
using LanteVo.Command.Cdb;
using LanteVo.Common;
using LanteVo.Common.Log;

namespace LanteVo.Command.Drive
{
    /// <summary>
    /// Jitter測定用メソッドが格納されたクラス
    /// </summary>
    /// <remarks>
    /// Date:2014/10/14
    /// </remarks>
    class Jitter : DriveBase
    {
        /// <summary>
        /// Media-kind tokens are matched with string.Contains on the media name. The order in which
        /// RequestAndResponse tests them matters, because longer names such as BD-ROM_DL_66GB also
        /// contain shorter tokens such as DL.
        /// </summary>
        private const string SL      = "SL";
        private const string DL      = "DL";
        private const string TL      = "TL";
        private const string QL      = "QL";
        private const string BDROM = "BD-ROM";
        private const string BDROMDL66GB = "BD-ROM_DL_66GB";
        private const string BDROMTL = "BD-ROM_TL";
        /// <summary>
        /// Matches any name with BD-R followed later by TL or QL, which also covers BD-ROM_TL. A
        /// match selects the i-MLSE measurement and its log entry instead of P-Jitter.
        /// </summary>
        private const string BDXL = ".*BD-R.*(TL|QL).*";
        /// <summary>
        /// Layer tokens pick which base PSN is subtracted within a media kind. A missing token
        /// makes the media unusable, except for plain BD-ROM, which falls back to layer 0.
        /// </summary>
        private const string L0      = "L0";
        private const string L1      = "L1";
        private const string L2      = "L2";
        private const string L3      = "L3";

        /// <summary>
        /// Base PSN of each layer for each media kind. Subtracting it from the start PSN gives the
        /// LBA sent with READ10; for example, a DL L1 name with start PSN 0x00860000 yields LBA
        /// 0x00860000 - 0x00850000 = 0x00010000.
        /// </summary>
        private const uint BDROML0 = 0x00100000;
        private const uint BDROML1 = 0x007B0000;
        private const uint BDROMTLL0 = 0x00100000;
        private const uint BDROMTLL1 = 0x01FA0000;
        private const uint BDROMTLL2 = 0x021B0000;
        private const uint BDROMDL66GBL0 = 0x00100000;
        private const uint BDROMDL66GBL1 = 0x01FA0000;
        private const uint BDROMDL66GBL2 = 0x021B0000;
        private const uint SL0 = 0x00120000;
        private const uint DL0 = 0x00120000;
        private const uint DL1 = 0x00850000;
        private const uint TL0 = 0x00140000;
        private const uint TL1 = 0x020C0000;
        private const uint TL2 = 0x02310000;
        private const uint QL0 = 0x00140000;
        private const uint QL1 = 0x02230000;
        private const uint QL2 = 0x024B0000;
        private const uint QL3 = 0x04550000;

        /// <summary>リトライカウント最大数</summary>
        private const uint RetryMax = 5;

        /// <summary>
        /// Holds the request spec and the expected-response spec for each media name. Setup builds
        /// it and RequestAndResponse reads it; it stays null until Setup runs.
        /// </summary>
        private Dictionary<string, Tuple<Common.JigJsonDrive.RequestJitter, Common.JigJsonDrive.ResponseJitter>> mediaDic;

        /// <summary>
        /// Log entries for each quantity, stored as label, unit and value. Only index 2 changes: it
        /// is reset to "-" at the start of every measurement and filled as values are obtained, and
        /// StoreLog writes the arrays in this order.
        /// </summary>
        private Dictionary<DataLogKey, string[]> dataLogDic = new Dictionary<DataLogKey, string[]>()
        {
            { DataLogKey.Psn, new[] { "JitterMeasPSN", "[hex]", "-" } },
            { DataLogKey.PJitter, new[] { "PJitter", "[%]", "-" } },
            { DataLogKey.IMlse, new[] { "iMlse", "[%]", "-" } }
        };
        /// <summary>
        /// Keys into dataLogDic. StoreLog always emits Psn, plus exactly one of PJitter or IMlse,
        /// matching the measurement that the media name selects.
        /// </summary>
        private enum DataLogKey
        {
            Psn,
            PJitter,
            IMlse
        }

        /// <summary>
        /// Jitter測定用関数のコンストラクタ
        /// </summary>
        /// <param name="diagCommand">Mose診断コマンドライブラリインスタンス</param>
        public Jitter(DiagCommand diagCommand) : base(diagCommand)
        {
        }

        /// <summary>
        /// 測定に必要な情報を各処理に配布する
        /// </summary>
        /// <param name="reqData">ディスク毎のリクエスト情報</param>
        /// <param name="resData">ディスク毎のレスポンス情報</param>
        public async Task Setup(Dictionary<string, JigJsonDrive.RequestJitter> reqData, Dictionary<string, JigJsonDrive.ResponseJitter> resData)
        {
            // A new dictionary replaces any earlier one, so each Setup call discards the pairings
            // from the previous call.
            this.mediaDic = new Dictionary<string, Tuple<JigJsonDrive.RequestJitter, JigJsonDrive.ResponseJitter>>();
            foreach (var p in reqData)
            {
                // Only media present in both dictionaries are paired. A request without a matching
                // response is left out, and measuring that media later fails on the missing
                // dictionary key.
                if (resData.ContainsKey(p.Key))
                {
                    Common.JigJsonDrive.ResponseJitter response = resData[p.Key];
                    this.mediaDic.Add(p.Key, new Tuple<JigJsonDrive.RequestJitter, JigJsonDrive.ResponseJitter>(p.Value, response));
                }
            }
            // Awaits an already completed delay so the method stays asynchronous without actually
            // waiting.
            await Task.Delay(0);
        }

        /// <summary>
        /// PJitter測定を行う
        /// </summary>
        /// <param name="reqData">PJitter測定に必要な情報</param>
        /// <param name="resData">PJitter測定より取得されたデータを格納するインスタンス</param>
        public async Task RequestAndResponse(Dictionary<string, JigJsonDrive.AutoRetryRequestData> reqData, Dictionary<string, JigJsonDrive.ResponseData> resData)
        {
            try
            {
                // dataLogDic is an instance field that outlives each call, so values from an
                // earlier measurement are cleared first. Anything not reached in this call is
                // logged as "-".
                foreach (var p in this.dataLogDic)
                {
                    p.Value[2] = "-";
                }

                //リトライカウンタ
                uint retryCount = 0;
                // Signed offset added to the configured start PSN. Each retry adds the parsed
                // RetryShiftAddress, so shifts accumulate; for example, two retries with "+0800"
                // move the start by 0x1000.
                long psnIncre = 0;
                // Only the first media name in the request is measured. An empty request throws
                // here, and the outer catch wraps the exception.
                string mediaName = reqData.Keys.First();
                JigJsonDrive.RequestJitter mediaReq = this.mediaDic[mediaName].Item1;
                JigJsonDrive.ResponseJitter mediaRes = this.mediaDic[mediaName].Item2;
                bool isAutoRetry = reqData[mediaName].IsAutoRetry;
                // Collects the spec NG items of the current pass, keyed by measurement name, for
                // the error dialog raised once retries run out.
                var errMessage = new Dictionary<string, Tuple<string, string>>();

                while (true)
                {
                    // retryCount starts at 0 and is checked before each pass, so up to RetryMax +
                    // 1 passes run (six with RetryMax 5) before this throws. The check comes
                    // before errMessage is reset, so the dialog lists the spec failures of the
                    // last pass; if that pass was retried for deceleration, the list is empty.
                    if (retryCount > RetryMax)
                    {
                        // The exception is thrown and caught at once so that it can be wrapped in
                        // a JigCustomException carrying the spec NG type and the dialog messages.
                        try
                        {
                            var message = string.Format("Retry Error. Max over RetryCount : {0}", RetryMax);
                            Common.JigLogManager.Instance.SetErrorAsync(message);
                            throw new ArgumentException(message);
                        }
                        catch (Exception e)
                        {
                            // Spec NG marks a measured value outside its limit, as opposed to the
                            // CDB response-data NG used below for command result failures.
                            var error = new Common.JigCustomException(e, Common.JigCustomException.CommandType.MoseDiag, Common.JigCustomException.NgTypeIndex.SpecNg);
                            error.AddCommandName(Common.JigNgDialogMsgMaker.Diag.GetCommandName(typeof(Diag.TransportDriveAtapiCommand)));
                            foreach (KeyValuePair<string, Tuple<string, string>> errItem in errMessage)
                            {
                                // Null measured or spec strings are passed to the dialog message
                                // builder as empty strings.
                                var msg = Common.JigNgDialogMsgMaker.Common.SpecJudge(errItem.Key, errItem.Value.Item1 ?? "", errItem.Value.Item2 ?? "");
                                error.AddNgDialogIndividualMessage(msg.Item1, msg.Item2, true);
                            }
                            throw error;
                        }
                    }

                    // A fresh collection for each pass, so a retry does not carry NG items from
                    // earlier passes.
                    errMessage = new Dictionary<string, Tuple<string, string>>();

                    //　SpeedTypeデータ作成部分
                    byte speedType = mediaReq.SpeedType.HexChange2Byte().First();
                    byte[] speed = mediaReq.Speed.HexChange2Byte();

                    //　スタートPSNとLBAの計算
                    uint startPsn = checked((uint)(Convert.ToUInt32(mediaReq.StartPsn, 16) + psnIncre));
                    // On a little-endian host, the reversal puts the most significant byte first,
                    // so the logged text reads like the number, for example 0x00120000.
                    dataLogDic[DataLogKey.Psn][2] = "0x" + BitConverter.GetBytes(startPsn).Reverse().ToArray().ToByteString();
                    Common.JigLogManager.Instance.SetInfoAsync("PSN: " + dataLogDic[DataLogKey.Psn][2]);

                    uint lbaRecord = 0;
                    // BD-ROM_DL_66GB and BD-ROM_TL must be tested before BD-ROM, and all BD-ROM
                    // names before SL, DL, TL and QL, because each longer name also contains the
                    // shorter tokens.
                    if (mediaName.Contains(BDROMDL66GB))
                    {
                        if (mediaName.Contains(L0))
                        {
                            lbaRecord = startPsn - BDROMDL66GBL0;
                        }
                        else if (mediaName.Contains(L1))
                        {
                            lbaRecord = startPsn - BDROMDL66GBL1;
                        }
                        else if (mediaName.Contains(L2))
                        {
                            lbaRecord = startPsn - BDROMDL66GBL2;
                        }
                        else
                        {
                            // A name without a layer token known for its kind is rejected, and the
                            // outer catch wraps the exception.
                            throw new FormatException("This media can not be used. Media name : " + mediaName);
                        }
                    }
                    else if (mediaName.Contains(BDROMTL))
                    {
                        if (mediaName.Contains(L0))
                        {
                            lbaRecord = startPsn - BDROMTLL0;
                        }
                        else if (mediaName.Contains(L1))
                        {
                            lbaRecord = startPsn - BDROMTLL1;
                        }
                        else if (mediaName.Contains(L2))
                        {
                            lbaRecord = startPsn - BDROMTLL2;
                        }
                        else
                        {
                            throw new FormatException("This media can not be used. Media name : " + mediaName);
                        }
                    }
                    else if (mediaName.Contains(BDROM))
                    {
                        // Plain BD-ROM treats any name without L1 as layer 0, so it never rejects
                        // a layer.
                        if (mediaName.Contains(L1))
                        {
                            lbaRecord = startPsn - BDROML1;
                        }
                        else
                        {
                            lbaRecord = startPsn - BDROML0;
                        }
                    }
                    else if (mediaName.Contains(SL))
                    {
                        // Single-layer media have one base and need no layer token. A name
                        // containing SL is handled here even if it also contains DL or another
                        // kind token.
                        lbaRecord = startPsn - SL0;
                    }
                    else if (mediaName.Contains(DL))
                    {
                        if (mediaName.Contains(L0))
                        {
                            lbaRecord = startPsn - DL0;
                        }
                        else if (mediaName.Contains(L1))
                        {
                            lbaRecord = startPsn - DL1;
                        }
                        else
                        {
                            throw new FormatException("This media can not be used. Media name : " + mediaName);
                        }
                    }
                    else if (mediaName.Contains(TL))
                    {
                        if (mediaName.Contains(L0))
                        {
                            lbaRecord = startPsn - TL0;
                        }
                        else if (mediaName.Contains(L1))
                        {
                            lbaRecord = startPsn - TL1;
                        }
                        else if (mediaName.Contains(L2))
                        {
                            lbaRecord = startPsn - TL2;
                        }
                        else
                        {
                            throw new FormatException("This media can not be used. Media name : " + mediaName);
                        }
                    }
                    else if (mediaName.Contains(QL))
                    {
                        if (mediaName.Contains(L0))
                        {
                            lbaRecord = startPsn - QL0;
                        }
                        else if (mediaName.Contains(L1))
                        {
                            lbaRecord = startPsn - QL1;
                        }
                        else if (mediaName.Contains(L2))
                        {
                            lbaRecord = startPsn - QL2;
                        }
                        else if (mediaName.Contains(L3))
                        {
                            lbaRecord = startPsn - QL3;
                        }
                        else
                        {
                            throw new FormatException("This media can not be used. Media name : " + mediaName);
                        }
                    }
                    else
                    {
                        // A name matching no kind token cannot be mapped to an LBA, so the
                        // measurement is aborted.
                        throw new FormatException("This media can not be used. Media name : " + mediaName);
                    }

                    //BGSのcdbセット
                    //　BGS_OFFコマンド実行
                    Common.JigLogManager.Instance.SetInfoAsync("BGS Setting Off.");
                    // Background scanning is turned off at the start of every pass, including
                    // retries. It is turned back on only after the loop ends with a passing
                    // judgment, so any exception before that point leaves it off.
                    var bgsSetting = new Cdb.BgsSetting();

                    var req = new Cdb.BgsSetting.RequestData()
                    {
                        Mode = Cdb.BgsSetting.ModeType.BgsOnOff,
                        Param = bgsSetting.BgsOff
                    };
                    // GetRequestCdbData returns the request with its CDB filled in, and
                    // CdbRequestToDiagRequest turns it into a diagnostic transport request. Every
                    // drive command below follows the same build, convert, transport and extract
                    // sequence.
                    req = bgsSetting.GetRequestCdbData(req);
                    var bgOffReq = this.CdbRequestToDiagRequest(req);
                    var bgOffRes = await DiagIf.TransportDriveAtapiCommand(bgOffReq);

                    var bgOffRes2 = bgsSetting.ExtractResponseCdbData(bgOffRes.TransferData);
                    //BGS_OFFコマンド実行結果の判定
                    if (!bgOffRes2.ResultData.ResultData.SequenceEqual(this.ResultOk))
                    {
                        try
                        {
                            // The first two result bytes are shown in hex. A result differing from
                            // ResultOk is reported as a CDB response-data NG, with the CDB name
                            // and the decoded result added to the dialog.
                            var mesg = "BGS Seting. Result : " + bgOffRes2.ResultData.ResultData[0].ToString("X2") + bgOffRes2.ResultData.ResultData[1].ToString("X2");
                            Common.JigLogManager.Instance.SetErrorAsync("NG " + mesg);
                            throw new FormatException("NG " + mesg);
                        }
                        catch (Exception e)
                        {
                            var error = new Common.JigCustomException(e, Common.JigCustomException.CommandType.CDB, Common.JigCustomException.NgTypeIndex.CommandResponseDataNg);
                            error.AddCommandName(Common.JigNgDialogMsgMaker.Diag.GetCommandName(typeof(Diag.TransportDriveAtapiCommand)));
                            error.AddNgDialogIndividualMessage(Common.JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, Common.JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                            (string, string) msg = Common.JigNgDialogMsgMaker.Drive.CdbCommandResult(bgOffRes2.ResultData.ResultData);
                            error.AddNgDialogIndividualMessage(msg.Item1, msg.Item2, true);
                            throw error;
                        }
                    }

                    //　ZALVIRIO_SET_READ_SPEEDコマンド実行
                    Common.JigLogManager.Instance.SetInfoAsync("ZALVIRIO SET READ SPEED. SpeedType : " + speedType.ToString("X2") + " / Speed : " + speed.ToByteString());
                    var zalvirioSetReadSpeed = new ZalvirioSetReadSpeed();

                    var req2 = new ZalvirioSetReadSpeed.RequestData()
                    {
                        SpeedType = speedType,
                        Speed = speed
                    };
                    req2 = zalvirioSetReadSpeed.GetRequestCdbData(req2);
                    var setReadSpeedReq = this.CdbRequestToDiagRequest(req2);
                    await DiagIf.TransportDriveAtapiCommand(setReadSpeedReq);

                    //　READ10コマンドの実行
                    Common.JigLogManager.Instance.SetInfoAsync("READ10. PSN : " + startPsn.ToString("X8") + " / LBA : " + lbaRecord.ToString("X8"));
                    var read = new Cdb.Read();
                    var req3 = new Read.RequestData();
                    req3.LogicalBlockAddress = lbaRecord.ToBytes();
                    // Reads 0x0020, which is 32 blocks, starting at the computed LBA; the transfer
                    // length is given as two big-endian bytes.
                    req3.TransferLength = new byte[] { 0x00, 0x20 };

                    req3 = read.GetRequestCdbData(req3);
                    var read10Req = this.CdbRequestToDiagRequest(req3);
                    await DiagIf.TransportDriveAtapiCommand(read10Req);

                    //　GetAccessTime実行
                    Common.JigLogManager.Instance.SetInfoAsync("Get Access Time.");
                    var accessTime = new Cdb.GetAccessTime();
                    var req4 = accessTime.GetRequestCdbData();
                    var accessTimeReq = this.CdbRequestToDiagRequest(req4);
                    var accessTimeRes = await DiagIf.TransportDriveAtapiCommand(accessTimeReq);
                    var accessTimeRes2 = accessTime.ExtractResponseCdbData(accessTimeRes.TransferData);
                    // A deceleration byte of 0x00 is the only accepted value. Any other value
                    // retries with a shifted address when auto retry is on, or fails the
                    // measurement when it is off.
                    const byte ACCESSTIME_NORMAL_ACCESS = 0x00;
                    var mesg2 = mediaName + " Deceleration " + accessTimeRes2.DecelerationData.ResultData[0].ToString("X2") + " [SPEC " + ACCESSTIME_NORMAL_ACCESS.ToString("X2") + "]";
                    if (accessTimeRes2.DecelerationData.ResultData[0] != ACCESSTIME_NORMAL_ACCESS)
                    {
                        if (isAutoRetry)
                        {
                            retryCount++;
                            // The checked addition throws if the offset sum leaves the long range.
                            // The shifted start PSN itself is range-checked when the next pass
                            // computes it.
                            psnIncre = checked(psnIncre + ShiftAddress2Long(mediaReq.RetryShiftAddress));
                            Common.JigLogManager.Instance.SetInfoAsync("Shift Address:0x" + psnIncre.ToString("X2"));
                            Common.JigLogManager.Instance.SetInfoAsync("Retry " + mesg2);
                            // continue skips the measurement and returns to the retry limit check.
                            // The next pass runs BGS off, set speed, read and access time again at
                            // the new address.
                            continue;
                        }
                        else
                        {
                            Common.JigLogManager.Instance.SetErrorAsync("NG " + mesg2);
                            throw new ArgumentException("NG " + mesg2);
                        }
                    }
                    Common.JigLogManager.Instance.SetInfoAsync("OK " + mesg2);
                    //　Spindle 300msWait

                    Common.JigLogManager.Instance.SetInfoAsync("Spindle Wait 300ms.");
                    // A fixed 300 ms pause after a good access check, before heroic control
                    // starts.
                    await Task.Delay(300);
                    //　Heroic Control 動作開始
                    Common.JigLogManager.Instance.SetInfoAsync("Heroic Control.");
                    var heroic = new HeroicSetting();
                    var req5 = heroic.GetRequestCdbData();
                    var heroicReq = this.CdbRequestToDiagRequest(req5);
                    var heroicRes = await DiagIf.TransportDriveAtapiCommand(heroicReq);
                    var heroicRes2 = heroic.ExtractResponseCdbData(heroicRes.TransferData);
                    if (!heroicRes2.ResultData.ResultData.SequenceEqual(this.ResultOk))
                    {
                        try
                        {
                            // The full result byte string is logged here, unlike the two-byte form
                            // used for BGS and jitter results.
                            var mesg = mediaName + " Heroic Setting Operation Error. Operation result : " + heroicRes2.ResultData.ResultData.ToByteString();
                            Common.JigLogManager.Instance.SetErrorAsync("NG " + mesg);
                            throw new FormatException("NG " + mesg);
                        }
                        catch (Exception e)
                        {
                            var error = new Common.JigCustomException(e, Common.JigCustomException.CommandType.CDB, Common.JigCustomException.NgTypeIndex.CommandResponseDataNg);
                            error.AddCommandName(Common.JigNgDialogMsgMaker.Diag.GetCommandName(typeof(Diag.TransportDriveAtapiCommand)));
                            error.AddNgDialogIndividualMessage(Common.JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, Common.JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                            (var cdb, var cex) = Common.JigNgDialogMsgMaker.Drive.CdbCommandResult(heroicRes2.ResultData.ResultData);
                            error.AddNgDialogIndividualMessage(cdb, cex, true);
                            throw error;
                        }
                    }

                    // Set when a measured value is above its spec maximum. A failed result code
                    // throws instead of setting this flag.
                    var judgeError = false;

                     //Blu-ray-Readerによるメディア判別判定です。
                    if (mediaName.Contains(Jitter.BDROMTL) || mediaName.Contains(Jitter.BDROMDL66GB) || Regex.IsMatch(mediaName, Jitter.BDXL))
                    {
                        //i-MLSE 測定は BD-ROM_TL / BD-ROM_DL_66GB / BD-R(TL/QL) メディアの場合になります。
                        //　Jitter測定(i-MLSE) 動作開始
                        Common.JigLogManager.Instance.SetInfoAsync(mediaName + " i-MLSE Jitter Measurement.");
                        // i-MLSE is requested for BD-ROM_TL, BD-ROM_DL_66GB and names matching
                        // BDXL. StoreLog uses the same test to choose which value to log.
                        var iMlseJitterMeasure = new JitterMeasure();
                        // Mode combines the mode flag and the one-revolution flag into one byte by
                        // addition. Address is the start PSN, not the READ10 LBA.
                        var req6 = new JitterMeasure.RequestData
                        {
                            Jitter = iMlseJitterMeasure.IMlse,
                            Address = startPsn.ToBytes(),
                            Mode = (byte)(iMlseJitterMeasure.ZalvirioMode + iMlseJitterMeasure.OnlyMeasureOneRevolution)
                        };
                        req6 = iMlseJitterMeasure.GetRequestCdbData(req6);
                        var iMlseReq = this.CdbRequestToDiagRequest(req6);
                        var iMlseRes = await DiagIf.TransportDriveAtapiCommand(iMlseReq);
                        var iMlseRes2 = iMlseJitterMeasure.ExtractResponseCdbData(iMlseRes.TransferData);
                        var mesg3 = mediaName + " i-MLSE Jitter Measurement. Result : " + iMlseRes2.ResultData.ResultData[0].ToString("X2") + iMlseRes2.ResultData.ResultData[1].ToString("X2");
                        if (!iMlseRes2.ResultData.ResultData.SequenceEqual(this.ResultOk))
                        {
                            try
                            {
                                Common.JigLogManager.Instance.SetErrorAsync("NG " + mesg3);
                                throw new FormatException("NG " + mesg3);
                            }
                            catch (Exception e)
                            {
                                var error = new Common.JigCustomException(e, Common.JigCustomException.CommandType.CDB, Common.JigCustomException.NgTypeIndex.CommandResponseDataNg);
                                error.AddCommandName(Common.JigNgDialogMsgMaker.Diag.GetCommandName(typeof(Diag.TransportDriveAtapiCommand)));
                                error.AddNgDialogIndividualMessage(Common.JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, Common.JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                                (string, string) msg = Common.JigNgDialogMsgMaker.Drive.CdbCommandResult(iMlseRes2.ResultData.ResultData);
                                error.AddNgDialogIndividualMessage(msg.Item1, msg.Item2, true);
                                throw error;
                            }
                        }
                        Common.JigLogManager.Instance.SetInfoAsync("OK " + mesg3);
                        //　Jitter測定(i-MLSE) 動作OKならば判定
                        var iMlseJitterTestError = false;
                        // The value is a 16-bit big-endian number scaled by 100; for example,
                        // bytes 0x03 0xE8 give 1000, which is 10.0 %.
                        var iMlseValue2 = (ushort)((iMlseRes2.JitterValueData.ResultData[0] << 8) | iMlseRes2.JitterValueData.ResultData[1]);
                        var iMlseValue = iMlseValue2 / 100.0;
                        this.dataLogDic[DataLogKey.IMlse][2] = iMlseValue.ToString();
                        // The raw integer is logged here, while dataLogDic holds the scaled
                        // percentage.
                        Common.JigLogManager.Instance.SetInfoAsync("i-MLSE value: " + iMlseValue2);
                        // A null or empty spec skips the judgment, so the value passes. Otherwise
                        // only a value strictly above the parsed maximum fails, and a spec string
                        // that double.Parse cannot read throws.
                        if (!string.IsNullOrEmpty(mediaRes.IMlseJitter))
                        {
                            iMlseJitterTestError = iMlseValue > double.Parse(mediaRes.IMlseJitter);
                        }
                        mesg3 = string.Format("{0} i-MLSE Jitter Measurement {1}% [SPEC Max {2}%]", mediaName, iMlseValue, mediaRes.IMlseJitter);
                        if (iMlseJitterTestError)
                        {
                            Common.JigLogManager.Instance.SetErrorAsync("NG " + mesg3);
                            // Adds at most one entry per measurement name per pass, because
                            // errMessage is recreated every pass and only one measurement branch
                            // runs.
                            errMessage.Add("i-MLSE", new Tuple<string, string>(string.Format("{0}%", iMlseValue), "Max " + mediaRes.IMlseJitter + "%"));
                        }
                        else
                        {
                            Common.JigLogManager.Instance.SetInfoAsync("OK " + mesg3);
                        }
                        judgeError |= iMlseJitterTestError;
                    }
                    else
                    {
                        //　Jitter測定(P-Jitter) 動作開始
                        Common.JigLogManager.Instance.SetInfoAsync(mediaName + " P-Jitter Measurement.");
                        // Sends the same command as the i-MLSE branch but with the P-Jitter
                        // selector. The variable names match that branch, but here they hold the
                        // P-Jitter request and response.
                        var iMlseJitterMeasure = new JitterMeasure();
                        var req6 = new JitterMeasure.RequestData
                        {
                            Jitter = iMlseJitterMeasure.PJitter,
                            Address = startPsn.ToBytes(),
                            Mode = (byte)(iMlseJitterMeasure.ZalvirioMode + iMlseJitterMeasure.OnlyMeasureOneRevolution)
                        };
                        req6 = iMlseJitterMeasure.GetRequestCdbData(req6);
                        var iMlseReq = this.CdbRequestToDiagRequest(req6);
                        var iMlseRes = await DiagIf.TransportDriveAtapiCommand(iMlseReq);
                        var iMlseRes2 = iMlseJitterMeasure.ExtractResponseCdbData(iMlseRes.TransferData);
                        var mesg3 = mediaName + " P-Jitter Measurement. Result : " + iMlseRes2.ResultData.ResultData[0].ToString("X2") + iMlseRes2.ResultData.ResultData[1].ToString("X2");
                        if (!iMlseRes2.ResultData.ResultData.SequenceEqual(this.ResultOk))
                        {
                            try
                            {
                                Common.JigLogManager.Instance.SetErrorAsync("NG " + mesg3);
                                throw new FormatException("NG " + mesg3);
                            }
                            catch (Exception e)
                            {
                                var error = new Common.JigCustomException(e, Common.JigCustomException.CommandType.CDB, Common.JigCustomException.NgTypeIndex.CommandResponseDataNg);
                                error.AddCommandName(Common.JigNgDialogMsgMaker.Diag.GetCommandName(typeof(Diag.TransportDriveAtapiCommand)));
                                error.AddNgDialogIndividualMessage(Common.JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, Common.JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                                (string, string) msg = Common.JigNgDialogMsgMaker.Drive.CdbCommandResult(iMlseRes2.ResultData.ResultData);
                                error.AddNgDialogIndividualMessage(msg.Item1, msg.Item2, true);
                                throw error;
                            }
                        }

                        //　Jitter測定(P-Jitter) 動作OKならば判定
                        var pJitterJitterTestError = false;
                        // The raw value is read the same way, as a big-endian 16-bit number from
                        // the first two bytes.
                        var pJitterValue2 = (ushort)((iMlseRes2.JitterValueData.ResultData[0] << 8) | iMlseRes2.JitterValueData.ResultData[1]);
                        // The percentage is sqrt(raw / 45^2 / 2^6) x 100. For example, bytes 0x05
                        // 0x10 give 1296; 1296 / 2025 / 64 = 0.01, whose square root is 0.1, so
                        // the result is 10 %.
                        var pJitterValue = Math.Sqrt(pJitterValue2 / Math.Pow(45, 2) / Math.Pow(2, 6)) * 100;
                        this.dataLogDic[DataLogKey.PJitter][2] = pJitterValue.ToString();
                        Common.JigLogManager.Instance.SetInfoAsync("P-Jitter value: " + pJitterValue2);
                        // Same rule as for i-MLSE: with no spec the value passes, and it fails
                        // only when strictly above the maximum.
                        if (!string.IsNullOrEmpty(mediaRes.PJitter))
                        {
                            pJitterJitterTestError = pJitterValue > double.Parse(mediaRes.PJitter);
                        }
                        mesg3 = string.Format("{0} P-Jitter Measurement {1}% [SPEC Max {2}%]", mediaName, pJitterValue, mediaRes.PJitter);
                        if (pJitterJitterTestError)
                        {
                            Common.JigLogManager.Instance.SetErrorAsync("NG " + mesg3);
                            errMessage.Add("P-Jitter", new Tuple<string, string>(string.Format("{0}%", pJitterValue), "Max " + mediaRes.PJitter + "%"));
                        }
                        else
                        {
                            Common.JigLogManager.Instance.SetInfoAsync("OK " + mesg3);
                        }
                        judgeError |= pJitterJitterTestError;
                    }            
                    
                    // A passing judgment leaves the loop and moves on to turning BGS back on.
                    if (!judgeError)
                    { 
                        break;
                    }
                    
                    // A spec failure with auto retry moves the start PSN by another shift and
                    // tries again. Without auto retry it fails at once with a plain exception, so
                    // the items in errMessage reach no dialog, since only the retry limit path
                    // attaches them.
                    if (isAutoRetry)
                    {
                        Common.JigLogManager.Instance.SetErrorAsync(mediaName + " Judge Error.");
                        retryCount++;
                        psnIncre = checked(psnIncre + ShiftAddress2Long(mediaReq.RetryShiftAddress));
                        Common.JigLogManager.Instance.SetInfoAsync("Shift Address:0x" + psnIncre.ToString("X2"));
                        continue;
                    }
                    else
                    {
                        var mesg = string.Format("AutoRetry Error. [AutoRetry: {0}]", isAutoRetry);
                        Common.JigLogManager.Instance.SetErrorAsync(mesg);
                        throw new ArgumentException(mesg);
                    }
                }

                //BGSのcdbセット
                //　BGS_ONコマンド実行
                Common.JigLogManager.Instance.SetInfoAsync("BGS Setting On.");
                // Turns background scanning back on after a passing pass. A failed result here
                // still throws, even though the measurement itself passed.
                var bgsSetting2 = new Cdb.BgsSetting();
                var req7 = new Cdb.BgsSetting.RequestData
                {
                    Mode = Cdb.BgsSetting.ModeType.BgsOnOff,
                    Param = bgsSetting2.BgsOn
                };

                req7 = bgsSetting2.GetRequestCdbData(req7);
                var bgOnReq = this.CdbRequestToDiagRequest(req7);
                var bgOnRes = await DiagIf.TransportDriveAtapiCommand(bgOnReq);
                var bgOnRes2 = bgsSetting2.ExtractResponseCdbData(bgOnRes.TransferData);
                if (!bgOnRes2.ResultData.ResultData.SequenceEqual(this.ResultOk))
                {
                    try
                    {
                        var mesg = "BGS Seting. Result : " + bgOnRes2.ResultData.ResultData[0].ToString("X2") + bgOnRes2.ResultData.ResultData[1].ToString("X2");
                        Common.JigLogManager.Instance.SetErrorAsync("NG " + mesg);
                        throw new FormatException("NG " + mesg);
                    }
                    catch (Exception e)
                    {
                        var error = new Common.JigCustomException(e, Common.JigCustomException.CommandType.CDB, Common.JigCustomException.NgTypeIndex.CommandResponseDataNg);
                        error.AddCommandName(Common.JigNgDialogMsgMaker.Diag.GetCommandName(typeof(Diag.TransportDriveAtapiCommand)));
                        error.AddNgDialogIndividualMessage(Common.JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, Common.JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                        (string, string) msg = Common.JigNgDialogMsgMaker.Drive.CdbCommandResult(bgOnRes2.ResultData.ResultData);
                        error.AddNgDialogIndividualMessage(msg.Item1, msg.Item2, true);
                        throw error;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including those already wrapped above, updates all retry holders
                // and is wrapped once more in a JigCustomException built from the caught
                // exception.
                Common.JigRetryHolder.Instance.UpdateAllRetry();
                throw new Common.JigCustomException(e);
            }
            finally
            {
                // Runs on both success and failure, so the log holds the measured values, or "-"
                // for steps that were not reached.
                this.StoreLog(ref reqData, ref resData);
            }
        }

        /// <summary>
        /// シフトアドレスのデータを変換する
        /// </summary>
        /// <param name="data">変換する文字列</param>
        /// <returns>変換後のデータ</returns>
        internal static long ShiftAddress2Long(string data)
        {
            // The first character is the sign and the rest are hex digits. Only '-' is treated as
            // a sign, so any other first character, such as '+', gives a positive shift. An empty
            // string throws here, and a one-character string leaves no digits, so the parse
            // throws.
            var jit = data.Substring(0, 1);
            var add = data.Substring(1, data.Length - 1);
            // Rejects a second sign after the first character, for example "+-100".
            if (Regex.IsMatch(add, "[+-].*"))
            {
                var mesg = "Data is incorrect. Data:[data]";
                Common.JigLogManager.Instance.SetErrorAsync(mesg);
                throw new ArgumentException(mesg);
            }
            // The digits are parsed as unsigned hex, so non-hex characters or values above
            // 0xFFFFFFFF throw. For example, "-1000" yields 0x1000 = 4096 here.
            var longAdd = uint.Parse(add, System.Globalization.NumberStyles.AllowHexSpecifier);
            if (jit == "-")
            {
                // In C#, uint times int promotes to long, so the negation is exact; the example
                // gives -4096 rather than a wrapped unsigned value.
                return longAdd * (-1);
            }

            return longAdd;
        }

        /// <summary>
        /// Writes one FT data log entry for each dataLogDic item selected for this media. The ref
        /// parameters are only read.
        /// </summary>
        private void StoreLog(ref Dictionary<string, Common.JigJsonDrive.AutoRetryRequestData> reqData, ref Dictionary<string, Common.JigJsonDrive.ResponseData> resData)
        {
            var logProcess = new Common.Log.DriveFtDataLog.StoreProcess();
            foreach (KeyValuePair<DataLogKey, string[]> item in this.dataLogDic)
            {
                // Uses the same media test as the measurement branch, so the value that was not
                // measured for this media is skipped.
                if (reqData.First().Key.Contains(BDROMTL) || reqData.First().Key.Contains(BDROMDL66GB) || Regex.IsMatch(reqData.First().Key, BDXL))
                {
                    if (item.Key == DataLogKey.PJitter)
                    {
                        continue;
                    }
                }
                else
                {
                    if (item.Key == DataLogKey.IMlse)
                    {
                        continue;
                    }
                }
                // The key name joins the class name, the first response key and the item label,
                // for example "Jitter <media>_PJitter". The unit and value come from the item's
                // array.
                logProcess.KeyName = this.GetType().Name + " " + resData.First().Key + "_" + item.Value[0];
                logProcess.KeyType = item.Value[1];
                logProcess.Value = item.Value[2];
                // The same StoreProcess object is reused for every entry, with its three fields
                // overwritten before each Store call.
                LanteVo.Common.Log.DriveFtDataLog.Instance.Store(logProcess);
            }
        }
    }
}
