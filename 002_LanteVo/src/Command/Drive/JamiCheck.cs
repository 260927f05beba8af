/*
 * Runs a disc measurement sequence on a drive for three areas, sending each step as a command
 * through DiagIf.TransportDriveAtapiCommand; each area is first prepared by a setup call that
 * pairs request and spec entries by media key. A setup call must come before its matching request
 * method, because the request method reads the stored pair for the first media key. Inner and
 * Outer read at an LBA derived from the PSN, then tune FB/SA and tilt before measuring. Middle
 * only seeks, then also measures at plus and minus offsets. A per-key counter in JamiCheckCounter
 * selects the PSN, and dataLogDic gathers values that StoreDataLog writes and then resets.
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
using static LanteVo.Common.JigJsonDrive;
using static LanteVo.Common.JigStoreCmdResponse.Drive;
using LanteVo.Common.Log;

namespace LanteVo.Command.Drive
{
    class JamiCheck : DriveBase
    {
        /*---------------- Private Fields ----------------*/
        #region Private Fields
        const uint AutoRetryMax = 2;
        /// <summary>
        /// Limits re-tries of Track Servo ON in JamiMeasurement. The retry count rises on each
        /// rejected ON and throws once it exceeds this value, so there are at most four ON
        /// attempts.
        /// </summary>
        const uint TrackOnRetryMax = 3;

        /// <summary>
        /// Suffixes appended to the layer name passed to StoreDataLog. StoreDataLog picks which
        /// entries to store by matching these words in that name.
        /// </summary>
        const string Inner = "Inner";
        const string Middle = "Middle";
        const string Outer = "Outer";

        /// <summary>
        /// Set by SetupInner, SetupMiddle and SetupOuter and read by the matching request method.
        /// Each maps a media key to its request (PSN range) and response (spec limits) pair. Each
        /// stays null until its setup runs.
        /// </summary>
        Dictionary<string, Tuple<RequestJamiCheck, ResponseJamiCheck>> setupDicInner;
        Dictionary<string, Tuple<RequestJamiCheck, ResponseJamiCheck>> setupDicMiddle;
        Dictionary<string, Tuple<RequestJamiCheck, ResponseJamiCheck>> setupDicOuter;

        /// <summary>
        /// Regex patterns tested against the layer name, each mapped to a value that GenerateLba
        /// subtracts from the PSN. A name containing "L0", "L1" or "L2" matches the corresponding
        /// pattern.
        /// </summary>
        readonly Dictionary<string, int> lbaOffsetDic = new Dictionary<string, int>()
        {
            {".*L0.*", 1310720},
            {".*L1.*", 34260992},
            {".*L2.*", 36882432}
        };

        /// <summary>
        /// Per-run log values: index 0 is the label, index 1 the unit and index 2 the current
        /// value. The measurement steps overwrite index 2, and StoreDataLog writes it out and puts
        /// "-" back.
        /// </summary>
        Dictionary<DataLogKey, string[]> dataLogDic = new Dictionary<DataLogKey, string[]>()
        {
            {DataLogKey.Psn, new string[]{"PSN", "[hex]", "-"}},
            {DataLogKey.RoughFb, new string[]{"Rough FB", "[dec]", "-"}},
            {DataLogKey.RoughSa, new string[]{"Rough SA", "[dec]", "-"}},
            {DataLogKey.Fb, new string[]{"FB", "[dec]", "-"}},
            {DataLogKey.Sa, new string[]{"SA", "[dec]", "-"}},
            {DataLogKey.Tilt, new string[]{"TILT", "[dec]", "-"}},
            {DataLogKey.JamiValue, new string[]{"Jami Value", "[%]", "-"}},
            {DataLogKey.JamiValuePlus, new string[]{"Jami Value(Plus)", "[%]", "-"}},
            {DataLogKey.JamiValueMinus, new string[]{"Jami Value(Minus)", "[%]", "-"}},
        };

        /// <summary>
        /// Keys of dataLogDic. JamiValue, JamiValuePlus and JamiValueMinus also choose which spec
        /// limit JamiValue compares against.
        /// </summary>
        enum DataLogKey { Psn, RoughFb, RoughSa, Fb, Sa, Tilt, JamiValue, JamiValuePlus, JamiValueMinus }

        #endregion

        /*---------------- Constructors ----------------*/
        #region Constructors
        public JamiCheck(DiagCommand diagCommand) : base(diagCommand)
        { }

        #endregion

        /*---------------- Public Methods ----------------*/
        #region Public Methods
        public async Task SetupInner(Dictionary<string, RequestJamiCheck> reqData, Dictionary<string, ResponseJamiCheck> resData)
        {
            // All three setup methods do the same thing: they build the key-paired dictionary for
            // one area and keep it in that area's field. Any failure is wrapped in
            // JigCustomException, and the End log is then skipped.
            string className = this.GetType().Name;
            string funcName = nameof(this.SetupInner);
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");
            try
            {
                // Replaces any earlier Inner setup completely. Counters for keys seen before are
                // advanced, so calling setup again moves the next PSN forward by one increment.
                setupDicInner = CreateSetupPositionDictionary(reqData, resData);
                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
        }
        public async Task SetupMiddle(Dictionary<string, RequestJamiCheck> reqData, Dictionary<string, ResponseJamiCheck> resData)
        {
            string className = this.GetType().Name;
            string funcName = nameof(this.SetupMiddle);

            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            try
            {
                // Same as SetupInner, but the result is stored for MiddleRequestAndResponse.
                setupDicMiddle = CreateSetupPositionDictionary(reqData, resData);
                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }

            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");

        }
        public async Task SetupOuter(Dictionary<string, RequestJamiCheck> reqData, Dictionary<string, ResponseJamiCheck> resData)
        {
            string className = this.GetType().Name;
            string funcName = nameof(this.SetupOuter);
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");
            try
            {
                // Same as SetupInner, but the result is stored for OuterRequestAndResponse.
                setupDicOuter = CreateSetupPositionDictionary(reqData, resData);
                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
        }
        public async Task InnerRequestAndResponse(Dictionary<string, AutoRetryRequestData> reqData, Dictionary<string, ResponseData> resData)
        {
            string className = this.GetType().Name;
            string funcName = nameof(this.InnerRequestAndResponse);
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            try
            {
                // Only the first key of reqData is used, and any further entries are ignored. An
                // empty dictionary makes First throw, and that error is reported as a
                // JigCustomException.
                string mediaName = reqData.Keys.First();

                bool isAutoRetry = reqData[mediaName].IsAutoRetry;

                #region Inner
                // Throws if SetupInner was not called, or if it was called without this key. The
                // key doubles as the layer name, so it must match one of the lbaOffsetDic
                // patterns.
                await InOutSequence(mediaName, isAutoRetry, setupDicInner[mediaName]);
                #endregion

            }
            catch (Exception ex)
            {
                // Every failure here, including an out-of-spec result, updates the retry holder
                // before it is rethrown wrapped in a new JigCustomException.
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(ex);
            }
            finally
            {
                // Runs on success and on failure, so any values gathered so far are logged and
                // reset. The layer name is the text after the last underscore of the key plus
                // "Inner". For example, "BD_L0" gives "L0Inner". A key with no underscore gives
                // LastIndexOf -1 and Substring(0), so the whole key is used.
                StoreDataLog(reqData.Keys.First().Substring(reqData.Keys.First().LastIndexOf("_") + 1) + Inner);
            }

            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
        }
        public async Task MiddleRequestAndResponse(Dictionary<string, AutoRetryRequestData> reqData, Dictionary<string, ResponseData> resData)
        {
            string className = this.GetType().Name;
            string funcName = nameof(this.MiddleRequestAndResponse);
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            try
            {
                string mediaName = reqData.Keys.First();

                #region Middle
                // The Middle area uses no LBA, FB/SA or tilt step. It seeks to the PSN with pause
                // on and then measures with isAll true, which adds the plus and minus readings.
                var (reqItem, resItem) = setupDicMiddle[mediaName];
                // The PSN fields are hex text without a "0x" prefix. For example, "00140000"
                // parses to 1310720. Text with the top bit set, such as "FFFFFFFF", parses to a
                // negative int.
                int startPsn   = int.Parse(reqItem.StartPsn,     System.Globalization.NumberStyles.AllowHexSpecifier);
                int limitPsn   = int.Parse(reqItem.LimitPsn,     System.Globalization.NumberStyles.AllowHexSpecifier);
                int increPsn   = int.Parse(reqItem.IncrementPsn, System.Globalization.NumberStyles.AllowHexSpecifier);

                int retryCount = 0;

                bool isAutoRetry = reqData[mediaName].IsAutoRetry;

                // Each pass re-applies the read speed, picks a PSN from the counter, seeks and
                // measures. A passing measurement leaves the loop through the break below.
                while (true)
                {
                    await SpeedSetting();

                    var psn = GeneratePsn(mediaName, startPsn, limitPsn, increPsn);

                    await SeekMeasurementArea(psn);

                    // result is true when at least one reading fell outside its spec. errMsg holds
                    // one entry per reading, and the entries for passing readings contain empty
                    // strings.
                    var (result, errMsg) = await JamiMeasurement(resItem, true);
                    if (result)
                    {
                        // Moving the counter on makes the next pass measure one increment further
                        // along, or back at the start PSN once past the limit.
                        JamiCheckCounter.Data[mediaName] += 1;

                        // With auto retry on, retryCount goes 0 to 1 to 2 over two failures, and a
                        // third failure fails the check 2 < AutoRetryMax. That gives three
                        // measurements in all. With auto retry off, the first failure throws.
                        if (isAutoRetry && retryCount < AutoRetryMax)
                        {
                            JigLogManager.Instance.SetInfoAsync($"Auto Retry Execute. [RetryCount : {retryCount} -> {retryCount + 1}]");
                            retryCount++;
                            continue;
                        }

                        try
                        {
                            string msg = $"Auto retry Error. [RetryCount : {retryCount} / AutoRetry : {isAutoRetry}]";
                            JigLogManager.Instance.SetErrorAsync(msg);
                            throw new ArgumentException(msg);
                        }
                        catch (Exception ex)
                        {
                            // The exception is thrown and then caught here so that the spec-NG
                            // category, the command name and each reading's dialog text can be
                            // attached. Blank entries from passing readings are added as well.
                            var jex = new JigCustomException(ex, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                            jex.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                            foreach (var msg in errMsg)
                            {
                                jex.AddNgDialogIndividualMessage(msg.ds, msg.jd, true);
                            }
                            throw jex;
                        }
                    }
                    // Reached only when every reading was within spec.
                    break;
                }
                await Task.Delay(0);

                #endregion

            }
            catch (Exception ex)
            {
                // Everything thrown above, including the spec-NG exception, ends up here and is
                // wrapped in a further JigCustomException.
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(ex);
            }
            finally
            {
                // Same naming as for Inner, with "Middle" appended. StoreDataLog uses that word to
                // store only the PSN and the three jami values.
                StoreDataLog(reqData.Keys.First().Substring(reqData.Keys.First().LastIndexOf("_") + 1) + Middle);
            }

            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
        }
        public async Task OuterRequestAndResponse(Dictionary<string, AutoRetryRequestData> reqData, Dictionary<string, ResponseData> resData)
        {
            string className = this.GetType().Name;
            string funcName = nameof(this.OuterRequestAndResponse);
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            try
            {
                string mediaName = reqData.Keys.First();

                bool isAutoRetry = reqData[mediaName].IsAutoRetry;

                #region Outer
                // Uses the Outer setup, with the same steps and retry rules as Inner. The key must
                // match one of the lbaOffsetDic patterns.
                await InOutSequence(mediaName, isAutoRetry, setupDicOuter[mediaName]);
                #endregion
            }
            catch (Exception ex)
            {
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(ex);
            }
            finally
            {
                // Same naming as for Inner, with "Outer" appended. StoreDataLog then stores the
                // same seven entries it stores for Inner.
                StoreDataLog(reqData.Keys.First().Substring(reqData.Keys.First().LastIndexOf("_") + 1) + Outer);
            }

            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
        }

        #endregion

        /*---------------- Private Methods ----------------*/
        #region Private Methods

        #region Inner/Outer sequence

        async Task InOutSequence(string layerName, bool isAutoRetry, Tuple<RequestJamiCheck, ResponseJamiCheck> layerItem)
        {
            try
            {

                // layerName here is the media key. It indexes JamiCheckCounter and is matched
                // against the LBA offset patterns.
                var (reqItem, resItem) = layerItem;
                int startPsn   = int.Parse(reqItem.StartPsn,     System.Globalization.NumberStyles.AllowHexSpecifier);
                int limitPsn   = int.Parse(reqItem.LimitPsn,     System.Globalization.NumberStyles.AllowHexSpecifier);
                int increPsn   = int.Parse(reqItem.IncrementPsn, System.Globalization.NumberStyles.AllowHexSpecifier);

                int retryCount = 0;

                // Order for each pass: speed, PSN, LBA, FB/SA adjust at that LBA and PSN, tilt at
                // the PSN, then measurement without the plus and minus readings.
                while (true)
                {
                    await SpeedSetting();

                    var psn = GeneratePsn(layerName, startPsn, limitPsn, increPsn);

                    int lba = GenerateLba(layerName, psn);

                    await FbSaAdjustment(lba, psn);

                    await TiltAdjustment(psn);

                    var (result, errMsg) = await JamiMeasurement(resItem, false);
                    if (result)
                    {
                        // An out-of-spec result advances the per-key counter, so any retry
                        // measures at the next PSN step.
                        JamiCheckCounter.Data[layerName] += 1;

                        // Same retry rule as in MiddleRequestAndResponse: with auto retry on there
                        // are three measurements at most, and with it off the first failure
                        // throws.
                        if (isAutoRetry && retryCount < AutoRetryMax)
                        {
                            JigLogManager.Instance.SetInfoAsync($"Auto Retry Execute. [RetryCount : {retryCount} -> {retryCount + 1}]");
                            retryCount++;
                            continue;
                        }
                        try
                        {
                            string msg = $"Auto retry Error. [RetryCount : {retryCount} / AutoRetry : {isAutoRetry}]";
                            JigLogManager.Instance.SetErrorAsync(msg);
                            throw new ArgumentException(msg);
                        }
                        catch (Exception ex)
                        {
                            // Carries the spec-NG category and every reading's dialog text,
                            // including blank entries from passing readings.
                            var jex = new JigCustomException(ex, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                            jex.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                            foreach (var msg in errMsg)
                            {
                                jex.AddNgDialogIndividualMessage(msg.ds, msg.jd, true);
                            }
                            throw jex;
                        }
                    }
                    // Leaves the loop once all readings are within spec.
                    break;
                }
            }
            catch (JigCustomException) { throw; }
            catch (Exception ex) { throw new JigCustomException(ex); }
        }

        #endregion

        #region Speed setting
        /// <summary>
        /// Sets a CLV read speed and then pauses 300 ms. It runs at the start of every measurement
        /// pass.
        /// </summary>
        async Task SpeedSetting()
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync("SIE SET READ SPEED.");
                var sieSetReadSpeed = new SieSetReadSpeed();
                var reqData = new SieSetReadSpeed.RequestData
                {
                    SpeedType = Convert.ToByte(SieSetReadSpeed.RotationCtrl.RotationCtrlClv),
                    Speed = new byte[] { 0x00, 0x20 }
                };
                // Builds the CDB from the request and converts it to a diag request before
                // sending. The response is decoded, but no result bytes are compared at this step.
                reqData = sieSetReadSpeed.GetRequestCdbData(reqData);
                var dReq = CdbRequestToDiagRequest(reqData);
                var res = await DiagIf.TransportDriveAtapiCommand(dReq);
                sieSetReadSpeed.ExtractResponseCdbData(res.TransferData);

                JigLogManager.Instance.SetInfoAsync("Wait 300ms for spindle calm down.");
                await Task.Delay(300);
            }
            catch (JigCustomException) { throw; }
            catch (Exception ex) { throw new JigCustomException(ex); }
        }

        #endregion
        #region PSN generation
        /// <summary>
        /// Computes start + counter × increment. If that exceeds the limit, it returns to the start
        /// and sets the counter to 0. Example: start 0x1000, increment 0x100 and counter 3 give
        /// 0x1300. With limit 0x1200, that becomes 0x1000 and the counter becomes 0.
        /// </summary>
        int GeneratePsn(string layerName, int stPsn, int limPsn, int incPsn)
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync("StartPSN : " + $"{stPsn:X8}" +
                                                   " / LimitPSN : " + $"{limPsn:X8}" +
                                                   " / IncrementPSN : " + $"{incPsn:X8}");

                int psn;

                // The counter must already exist for this key. CreateSetupPositionDictionary adds
                // it, otherwise the lookup throws.
                int coValue = JamiCheckCounter.Data[layerName];
                psn = stPsn + (coValue * incPsn);
                // The comparison is strict, so a PSN exactly equal to the limit is still used.
                if (psn > limPsn)
                {
                    psn = stPsn;
                    JamiCheckCounter.Data[layerName] = 0;
                }

                JigLogManager.Instance.SetInfoAsync($"JamiCheckCounter : {JamiCheckCounter.Data[layerName]}");

                // Stores the PSN for the data log as "0x" plus eight upper-case hex digits, for
                // example "0x00001300".
                dataLogDic[DataLogKey.Psn][2] = "0x" + $"{psn:X8}";
                JigLogManager.Instance.SetInfoAsync("Generate PSN : " + dataLogDic[DataLogKey.Psn][2]);

                return psn;

            }
            catch (JigCustomException) { throw; }
            catch (Exception ex) { throw new JigCustomException(ex); }
        }

        #endregion
        #region Seek to measurement area
        /// <summary>
        /// Used only by the Middle path. It seeks to the PSN with pause on at speed setting 2, then
        /// waits 300 ms.
        /// </summary>
        async Task SeekMeasurementArea(int psn)
        {
            try
            {
                var sieSeek = new VuSeek();

                JigLogManager.Instance.SetInfoAsync("VU SEEK (Pause ON).");
                var dataV = new VuSeek.RequestData
                {
                    Speed = 2,
                    Pause = sieSeek.PauseOn,
                    PsnMsf = psn.ToBytes()
                };
                dataV = sieSeek.GetRequestCdbData(dataV);
                var cdbV = CdbRequestToDiagRequest(dataV);
                // The response is not decoded. Only an exception from the transport call stops the
                // sequence here.
                await DiagIf.TransportDriveAtapiCommand(cdbV);

                JigLogManager.Instance.SetInfoAsync("Wait 300ms for spindle calm down.");
                await Task.Delay(300);
            }
            catch (JigCustomException) { throw; }
            catch (Exception ex) { throw new JigCustomException(ex); }
        }

        #endregion
        #region LBA generation
        /// <summary>
        /// Finds the first offset pattern that matches the layer name and subtracts its offset from
        /// the PSN. Example: with a name containing "L0", PSN 0x00140100 minus 1310720 (0x00140000)
        /// gives LBA 0x100, which is 256.
        /// </summary>
        int GenerateLba(string layerName, int psn)
        {
            try
            {
                int? lba = null;

                foreach (string key in lbaOffsetDic.Keys)
                {
                    // Each key is a regex, so ".*L0.*" matches any name containing "L0".
                    Regex re = new Regex(key);
                    if (re.IsMatch(layerName))
                    {
                        JigLogManager.Instance.SetInfoAsync(layerName + " Offset : " + $"{lbaOffsetDic[key]:X8}");
                        lba = psn - lbaOffsetDic[key];
                        break;
                    }
                }

                // No pattern matched the name, so there is no LBA. This is reported as a
                // JigCustomException wrapping the ArgumentNullException.
                if (!lba.HasValue)
                {
                    string msg = $"LBA value could not be obtained from the layer name. LayerName : " + layerName;
                    JigLogManager.Instance.SetErrorAsync(msg);
                    throw new ArgumentNullException(msg);
                }

                JigLogManager.Instance.SetInfoAsync("Generate LBA : " + $"{(int)lba:X8}");

                return (int)lba;

            }
            catch (JigCustomException) { throw; }
            catch (Exception ex) { throw new JigCustomException(ex); }
        }

        #endregion
        #region FBSA adjustment
        /// <summary>
        /// Reads at the LBA first. It then runs a rough FB/SA calibration with PSN 0, followed by a
        /// fine calibration at the measured PSN. The rough and fine results both go into the data
        /// log.
        /// </summary>
        async Task FbSaAdjustment(int lba, int psn)
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync("READ(10).");
                var read10 = new Read();
                var reqData = new Read.RequestData()
                {
                    LogicalBlockAddress = lba.ToBytes(),
                    TransferLength = new byte[] { 0x00,0x20 }
                };
                reqData = read10.GetRequestCdbData(reqData);
                var dReq = CdbRequestToDiagRequest(reqData);
                var res = await DiagIf.TransportDriveAtapiCommand(dReq);
                // The READ(10) response is decoded, but its result is not compared. Any failure
                // from this step surfaces only as an exception.
                read10.ExtractResponseCdbData(res.TransferData);
                
                JigLogManager.Instance.SetInfoAsync("Wait 300ms for spindle calm down.");
                await Task.Delay(300);

                #region FBSA rough adjustment
                JigLogManager.Instance.SetInfoAsync("FBSA Rough Adjust.");
                var fbsaRough = new AdjustFbSa();
                var fbsaRReq = new AdjustFbSa.RequestData
                {
                    Mode = AdjustFbSa.RequestData.ModeT.ModeFbSaCalRough,
                    FbOffset = 0,
                    SaOffset = 0,
                    Psn = 0

                };
                fbsaRReq = fbsaRough.GetRequestCdbData(fbsaRReq);
                var dRReq = CdbRequestToDiagRequest(fbsaRReq);
                var fbsaRRes = await DiagIf.TransportDriveAtapiCommand(dRReq);
                var rResponse = fbsaRough.ExtractResponseCdbData(fbsaRRes.TransferData);
                // Anything other than the ResultOk byte sequence stops the sequence with a CDB
                // response-NG exception. That exception carries the command name and the decoded
                // result text.
                if (!ResultOk.SequenceEqual(rResponse.ResultData.ResultData))
                {
                    try
                    {
                        string msg = $"ADJUST FBSA Rough Operation Error. Operation result : " + rResponse.ResultData.ResultData.ToByteString();
                        JigLogManager.Instance.SetErrorAsync(msg);
                        throw new FormatException(msg);
                    }
                    catch (Exception ex)
                    {
                        var jex = new JigCustomException(ex, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                        jex.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                        jex.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                        (string das, string jd) = JigNgDialogMsgMaker.Drive.CdbCommandResult(rResponse.ResultData.ResultData);
                        jex.AddNgDialogIndividualMessage(das, jd, true);
                        throw jex;
                    }
                }

                // FB is read as a signed byte, so 0xFE is logged as "-2".
                string rFb = Convert.ToString((sbyte)rResponse.ResultFb.ResultData.First());
                // SA is a big-endian unsigned 16-bit value. For example, bytes 0x01, 0x2C give
                // 300.
                int blockSa = rResponse.ResultSa.ResultData[0] << 8 | rResponse.ResultSa.ResultData[1];
                string rSa = blockSa.ToString();

                dataLogDic[DataLogKey.RoughFb][2] = rFb;
                dataLogDic[DataLogKey.RoughSa][2] = rSa;

                JigLogManager.Instance.SetInfoAsync("Rough FB : " + rFb);
                JigLogManager.Instance.SetInfoAsync("Rough SA : " + rSa);
                #endregion

                JigLogManager.Instance.SetInfoAsync("FBSA Adjust.");
                var fbsaCalc = new AdjustFbSa();
                // The fine pass sends the real PSN, whereas the rough pass above sends 0.
                var fbsaReq = new AdjustFbSa.RequestData
                {
                    Mode = AdjustFbSa.RequestData.ModeT.ModeFbSaCalFine,
                    FbOffset = 0,
                    SaOffset = 0,
                    Psn = psn
                };
                fbsaReq = fbsaRough.GetRequestCdbData(fbsaReq);
                var dReqFbsa = CdbRequestToDiagRequest(fbsaReq);
                var fbsaRes = await DiagIf.TransportDriveAtapiCommand(dReqFbsa);
                AdjustFbSa.ResponseData fsbaResponce = fbsaRough.ExtractResponseCdbData(fbsaRes.TransferData);
                // Same result check as for the rough pass, with its own error message.
                if (!ResultOk.SequenceEqual(fsbaResponce.ResultData.ResultData))
                {
                    try
                    {
                        string msg = $"ADJUST FBSA Operation Error. Operation result : " + fsbaResponce.ResultData.ResultData.ToByteString();
                        JigLogManager.Instance.SetErrorAsync(msg);
                        throw new FormatException(msg);
                    }
                    catch (Exception ex)
                    {
                        var jex = new JigCustomException(ex, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                        jex.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                        jex.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                        (string das, string jd) = JigNgDialogMsgMaker.Drive.CdbCommandResult(fsbaResponce.ResultData.ResultData);
                        jex.AddNgDialogIndividualMessage(das, jd, true);
                        throw jex;
                    }
                }

                // Decoded the same way as the rough values: FB as a signed byte and SA as a
                // big-endian 16-bit value.
                string fb = Convert.ToString((sbyte)fsbaResponce.ResultFb.ResultData.First());
                blockSa = fsbaResponce.ResultSa.ResultData[0] << 8 | fsbaResponce.ResultSa.ResultData[1];
                string sa = blockSa.ToString();

                dataLogDic[DataLogKey.Fb][2] = fb;
                dataLogDic[DataLogKey.Sa][2] = sa;

                JigLogManager.Instance.SetInfoAsync("FB : " + fb);
                JigLogManager.Instance.SetInfoAsync("SA : " + sa);

            }
            catch (JigCustomException) { throw; }
            catch (Exception ex) { throw new JigCustomException(ex); }
        }

        #endregion
        #region TILT adjustment
        /// <summary>
        /// Runs a tilt adjustment at the PSN in the mode given below, checks the result and logs
        /// the tilt value.
        /// </summary>
        async Task TiltAdjustment(int psn)
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync("TILT Adjust.");
                var tilt = new AdjustTilt();
                var reqTlt = new AdjustTilt.RequestData
                {
                    Mode = AdjustTilt.RequestData.ModeT.ModePJitterTrackServoOn,
                    Psn = psn
                };
                reqTlt = tilt.GetRequestCdbData(reqTlt);
                var dReqT = CdbRequestToDiagRequest(reqTlt);
                var tiltRes = await DiagIf.TransportDriveAtapiCommand(dReqT);
                AdjustTilt.ResponseData tiltResponce = tilt.ExtractResponseCdbData(tiltRes.TransferData);
                // Any non-OK result is turned into a CDB response-NG exception, the same way as in
                // the FB/SA steps.
                if (!ResultOk.SequenceEqual(tiltResponce.ResultData.ResultData))
                {
                    try
                    {
                        string msg = $"ADJUST TILT Operation Error. Operation result : " + tiltResponce.ResultData.ResultData.ToByteString();
                        JigLogManager.Instance.SetErrorAsync(msg);
                        throw new FormatException(msg);
                    }
                    catch (Exception ex)
                    {
                        var jex = new JigCustomException(ex, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                        jex.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                        jex.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                        (string das, string jd) = JigNgDialogMsgMaker.Drive.CdbCommandResult(tiltResponce.ResultData.ResultData);
                        jex.AddNgDialogIndividualMessage(das, jd, true);
                        throw jex;
                    }
                }

                // The tilt bytes are turned into an int by the ToInt32 extension and logged as
                // decimal text.
                string tlt = tiltResponce.ResultTilt.ResultData.ToInt32().ToString();

                dataLogDic[DataLogKey.Tilt][2] = tlt;

                JigLogManager.Instance.SetInfoAsync("TILT : " + tlt);
            }
            catch (JigCustomException) { throw; }
            catch (Exception ex) { throw new JigCustomException(ex); }
        }

        #endregion
        #region Jami measurement
        /// <summary>
        /// Turns the track servo off and sets the spindle, then takes the main jami reading. When
        /// isAll is true it also takes the plus and minus offset readings. Afterwards it turns the
        /// track servo back on, with retries, and sets the spindle again. It returns true if any
        /// reading was out of spec, plus one dialog message pair per reading.
        /// </summary>
        async Task<Tuple<bool, List<(string ds, string jd)>>> JamiMeasurement(ResponseJamiCheck resItem, bool isAll)
        {
            try
            {
                bool judgeError = false;
                List<(string ds, string jd)> errMsg = new List<(string ds, string jd)>();

                byte[] retVal;

                // Unlike the ON call later, the OFF call has to return exactly ResultOk, otherwise
                // the measurement stops with a response-NG exception.
                retVal = await TrackServoOnOff(TrackServo.RequestData.ModeAType.OFF);

                if (!ResultOk.SequenceEqual(retVal))
                {
                    try
                    {
                        string msg = $"Track Servo OFF Operation Error. Operation result : " + retVal.ToByteString();
                        JigLogManager.Instance.SetErrorAsync(msg);
                        throw new FormatException(msg);
                    }
                    catch (Exception ex)
                    {
                        var jex = new JigCustomException(ex, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                        jex.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                        jex.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                        (string da, string jdText) = JigNgDialogMsgMaker.Drive.CdbCommandResult(retVal);
                        jex.AddNgDialogIndividualMessage(da, jdText, true);
                        throw jex;
                    }
                }

                JigLogManager.Instance.SetInfoAsync("SPINDLE CAV ON. 2000rpm");
                var setSpindle = new SetSpindle();
                var reqDataSs = new SetSpindle.RequestData
                {
                    Sw = 1,
                    Rpm = new byte[] { 0x07, 0xD0 },
                };
                reqDataSs = setSpindle.GetRequestCdbData(reqDataSs);
                var dReqSs = CdbRequestToDiagRequest(reqDataSs);
                // The spindle command's response is not checked. The 500 ms wait that follows
                // gives the disc time to reach speed before measuring.
                await DiagIf.TransportDriveAtapiCommand(dReqSs);

                JigLogManager.Instance.SetInfoAsync("Wait 500ms for rotation.");
                await Task.Delay(500);

                (string ds, string jd, bool isErr) = await JamiValue(JamiCheck.DataLogKey.JamiValue);
                // The flags are OR-ed, so a single out-of-spec reading marks the whole measurement
                // as failed. The messages are still collected for every reading.
                judgeError |= isErr;
                errMsg.Add((ds, jd));

                // The plus and minus readings are only taken when isAll is true, which only the
                // middle area passes; for the other areas those log columns keep "-".
                if (isAll)
                {
                    // SHIYA_PLUS
                    await SetJamiOffset(new byte[] {0x07, 0x54});
                    (ds, jd, isErr) = await JamiValue(JamiCheck.DataLogKey.JamiValuePlus);
                    // Plus reading, taken after the plus offset is set. It is checked against
                    // PosSideMax, or Max if PosSideMax is absent.
                    judgeError |= isErr;
                    errMsg.Add((ds, jd));

                    // SHIYA_MINUS
                    await SetJamiOffset(new byte[] { 0xF8, 0xAC });
                    (ds, jd, isErr) = await JamiValue(JamiCheck.DataLogKey.JamiValueMinus);
                    // Minus reading, checked against NegSideMax, or Max if NegSideMax is absent.
                    // The offset is then set back to zero so that later steps run without it.
                    judgeError |= isErr;
                    errMsg.Add((ds, jd));

                    // SHIYA_DEFAULT
                    await SetJamiOffset(new byte[] { 0x00, 0x00 });
                }

                // Retries Track Servo ON only while the first two result bytes are 0x4E, 0x47; any
                // other result leaves the loop. Each retry turns the servo OFF and waits 1 s. The
                // fourth rejected retry, where the count reaches 4, throws.
                int retryCount = 0;

                while (true)
                {
                    retVal = await TrackServoOnOff(TrackServo.RequestData.ModeAType.ON);

                    // retVal must hold at least two bytes; a shorter result makes this index
                    // throw, and the outer catch wraps that.
                    if (retVal[0] == 0x4E && retVal[1] == 0x47)
                    {
                        retryCount++;
                        if (retryCount > TrackOnRetryMax)
                        {
                            string msg = $"Track Servo ON Operation Error. RetryMax : {TrackOnRetryMax} / Operation result : {retVal.ToByteString()}";
                            JigLogManager.Instance.SetErrorAsync(msg);
                            throw new FormatException(msg);
                        }
                        // The result of this OFF call is ignored. Only the next ON attempt
                        // decides.
                        await TrackServoOnOff(TrackServo.RequestData.ModeAType.OFF);
                        JigLogManager.Instance.SetInfoAsync("Wait 1sec for after track off.");
                        await Task.Delay(1000);
                        continue;
                    }
                    break;
                }

                // Sends switch 4 with zero rpm bytes; the log describes this as undoing the
                // rotation count. It runs only if every earlier step returned normally, so an
                // exception above skips it.
                JigLogManager.Instance.SetInfoAsync("SPINDLE CAV undo rotation count.");
                setSpindle = new SetSpindle();
                reqDataSs = new SetSpindle.RequestData
                {
                    Sw = 4,
                    Rpm = new byte[2],
                };
                reqDataSs = setSpindle.GetRequestCdbData(reqDataSs);
                dReqSs = CdbRequestToDiagRequest(reqDataSs);
                await DiagIf.TransportDriveAtapiCommand(dReqSs);

                // The caller treats true as a spec failure and decides whether to retry or throw.
                return new Tuple<bool, List<(string ds, string jd)>>(judgeError, errMsg);
            }
            catch (JigCustomException) { throw; }
            catch (Exception ex) { throw new JigCustomException(ex); }

            // Sends Track Servo in continuous mode. It returns the raw result bytes so that each
            // caller can apply its own check.
            async Task<byte[]> TrackServoOnOff(TrackServo.RequestData.ModeAType modeA)
            {
                string onOff = modeA == TrackServo.RequestData.ModeAType.ON ? "On" : "Off";

                JigLogManager.Instance.SetInfoAsync("Track Servo " + onOff + "(Pause" + onOff + ").");
                var trkSrv = new TrackServo();
                var reqData = new TrackServo.RequestData
                {
                    ModeA = modeA,
                    ModeB = TrackServo.RequestData.ModeBType.Continuously,
                };
                reqData = trkSrv.GetRequestCdbData(reqData);
                var dReq = CdbRequestToDiagRequest(reqData);
                var res = await DiagIf.TransportDriveAtapiCommand(dReq);
                return trkSrv.ExtractResponseCdbData(res.TransferData).Result.ResultData;
            }

            // Takes one jami reading and checks it against the spec limits for the given key. It
            // writes the value into dataLogDic and returns the dialog strings with an NG flag. The
            // strings are empty when the reading is within spec.
            async Task<Tuple<string, string, bool>> JamiValue(JamiCheck.DataLogKey key)
            {
                bool isNG = false;
                string logAdd = string.Empty;
                string digitsS = string.Empty;
                string specDataStr = string.Empty;
                string jamiDataStr = string.Empty;

                switch (key)
                {
                    case DataLogKey.JamiValue:
                        digitsS = resItem.Max;
                        break;
                    case DataLogKey.JamiValuePlus:
                        logAdd = " (Plus)";
                        // Plus and minus readings use their own side maximum when it is set, then
                        // fall back to Max, and finally to empty, which means no upper limit.
                        digitsS = resItem.PosSideMax ?? resItem.Max ?? string.Empty;
                        break;
                    case DataLogKey.JamiValueMinus:
                        logAdd = " (Minus)";
                        digitsS = resItem.NegSideMax ?? resItem.Max ?? string.Empty;
                        break;
                    default:
                        string msg = $"Specified key cannot be used. Key : {key}";
                        JigLogManager.Instance.SetErrorAsync(msg);
                        throw new FormatException(msg);
                }

                // All three readings share the same Min. Empty or null limits are skipped, and
                // non-empty ones must be integer text or int.Parse throws.
                int? digits_min = string.IsNullOrEmpty(resItem.Min) ? (int?)null : int.Parse(resItem.Min);
                int? digits_max = string.IsNullOrEmpty(digitsS) ? (int?)null : int.Parse(digitsS);

                JigLogManager.Instance.SetInfoAsync("Measure Jami Value" + logAdd + ".");
                var jami = new GetJamiValue();
                var reqData = jami.GetRequestCdbData();
                var dReq = CdbRequestToDiagRequest(reqData);
                var res = await DiagIf.TransportDriveAtapiCommand(dReq);
                GetJamiValue.ResponseData response = jami.ExtractResponseCdbData(res.TransferData);

                // A non-OK result from the device is a command error and throws right away. This
                // is different from an out-of-spec value, which only sets the NG flag.
                if (!ResultOk.SequenceEqual(response.ResultData.ResultData))
                {
                    try
                    {
                        string msg = $"Get Jami Value" + logAdd + " Operation Error. Operation result : " + response.ResultData.ResultData.ToByteString();
                        JigLogManager.Instance.SetErrorAsync(msg);
                        throw new FormatException(msg);
                    }
                    catch (Exception ex)
                    {
                        var jex = new JigCustomException(ex, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                        jex.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                        jex.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                        (string das, string jd) = JigNgDialogMsgMaker.Drive.CdbCommandResult(response.ResultData.ResultData);
                        jex.AddNgDialogIndividualMessage(das, jd, true);
                        throw jex;
                    }
                }

                // The raw average is a big-endian 16-bit value. For example, 0x00, 0x5F gives 95.
                double jamiAve = response.JamiAverage.ResultData[0] << 8 | response.JamiAverage.ResultData[1];

                JigLogManager.Instance.SetInfoAsync("JamiValue(Raw): " + jamiAve);

                // The raw value is in tenths, so 95 becomes 9.5 and is logged and compared as a
                // percentage.
                double digits = jamiAve / 10;

                dataLogDic[key][2] = digits.ToString();

                string judge = $"JamiValue{logAdd} {digits}(%) " + "[SPEC: Max " +
                   (digits_max.HasValue ? digits_max.Value.ToString() : "-") + "(%) Min " +
                   (digits_min.HasValue ? digits_min.Value.ToString() : "-") + "(%)]";

                // The bounds are inclusive: a reading equal to Min or Max passes. For example,
                // with Max 10, a reading of 10.5 is NG and a reading of 10 is OK.
                if (digits_min.HasValue && digits_min.Value > digits)
                {
                    isNG = true;
                }
                if (digits_max.HasValue && digits_max.Value < digits)
                {
                    isNG = true;
                }

                // The dialog strings are filled only for an NG reading, so passing readings return
                // empty strings to the caller.
                if (isNG)
                {
                    JigLogManager.Instance.SetErrorAsync("NG " + judge);

                    (specDataStr, jamiDataStr) =
                        JigNgDialogMsgMaker.Common.SpecJudge("JamiValue" + logAdd, $"{digits}%",
                            "Max " + (digits_max.HasValue ? digits_max.Value.ToString() : "-") +
                                "(%) Min " + (digits_min.HasValue ? digits_min.Value.ToString() : "-") + "(%)]");
                }
                else
                {
                    JigLogManager.Instance.SetInfoAsync("OK " + judge);
                }

                return new Tuple<string, string, bool>(specDataStr, jamiDataStr, isNG);
            }

            // Sends the given offset, stops on any non-OK result, and then waits 500 ms to let it
            // settle before the next reading.
            async Task SetJamiOffset(byte[] offset)
            {
                var offsethex = JigExtensions.ToByteString(offset);
                JigLogManager.Instance.SetInfoAsync("Set Shiya (" + offsethex + ")");
                var setJsmiOfs = new SetShiya();
                var reqData = new SetShiya.RequestData
                {
                    Offset = offset
                };
                reqData = setJsmiOfs.GetRequestCdbData(reqData);
                var dReq = CdbRequestToDiagRequest(reqData);
                var res = await DiagIf.TransportDriveAtapiCommand(dReq);
                SetShiya.ResponseData response = setJsmiOfs.ExtractResponseCdbData(res.TransferData);

                if (!ResultOk.SequenceEqual(response.Result.ResultData))
                {
                    try
                    {
                        string msg = $"Set Shiya (" + offsethex + ") Operation Error. Operation result : " + response.Result.ResultData.ToByteString();
                        JigLogManager.Instance.SetErrorAsync(msg);
                        throw new FormatException(msg);
                    }
                    catch (Exception ex)
                    {
                        var jex = new JigCustomException(ex, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                        jex.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                        jex.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                        (string das, string jd) = JigNgDialogMsgMaker.Drive.CdbCommandResult(response.Result.ResultData);
                        jex.AddNgDialogIndividualMessage(das, jd, true);
                        throw jex;
                    }
                }

                JigLogManager.Instance.SetInfoAsync("Wait 500ms for settle.");
                await Task.Delay(500);
            }
        }
        #endregion

        #region Setup and data log
        /// <summary>
        /// Pairs each request entry with the response entry under the same key. Request keys that
        /// have no response entry are dropped. A duplicate key cannot occur, because both inputs
        /// are dictionaries.
        /// </summary>
        Dictionary<string, Tuple<RequestJamiCheck, ResponseJamiCheck>> CreateSetupPositionDictionary(
            Dictionary<string, RequestJamiCheck> reqData, Dictionary<string, ResponseJamiCheck> resData)
        {
            try
            {
                Dictionary<string, Tuple<RequestJamiCheck, ResponseJamiCheck>> setupDic
                    = new Dictionary<string, Tuple<RequestJamiCheck, ResponseJamiCheck>>();

                foreach (var jig in reqData)
                {
                    if (resData.ContainsKey(jig.Key))
                    {
                        ResponseJamiCheck resItem = resData[jig.Key];
                        setupDic.Add(jig.Key, new Tuple<RequestJamiCheck, ResponseJamiCheck>(jig.Value, resItem));

                        // The first setup for a key starts its counter at 0. Each later setup for
                        // the same key adds 1, including setups for a different area that use the
                        // same key, so the PSN each area picks depends on that history.
                        if (!JamiCheckCounter.Data.ContainsKey(jig.Key))
                        {
                            JamiCheckCounter.Data.Add(jig.Key, 0);
                        }
                        else
                        {
                            JamiCheckCounter.Data[jig.Key] += 1;
                        }
                    }
                }

                return setupDic;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Builds each log key as "&lt;media&gt; &lt;class name&gt; &lt;layerName&gt;
        /// &lt;label&gt;". For example, media "M" and layer "L0Inner" give "M JamiCheck L0Inner
        /// PSN". It stores only the entries that belong to the area and then sets every value back
        /// to "-".
        /// </summary>
        void StoreDataLog(string layerName)
        {
            // The media name comes from DiscInsertMedia, not from the request key that the layer
            // name was built from.
            string mediaName = DiscInsertMedia.Data;

            // A single StoreProcess object is reused: its fields are overwritten for each entry
            // before Store is called.
            DriveFtDataLog.StoreProcess logData = new DriveFtDataLog.StoreProcess();

            foreach (var pair in dataLogDic)
            {
                switch (pair.Key)
                {
                    case DataLogKey.Psn:
                    case DataLogKey.RoughFb:
                    case DataLogKey.RoughSa:
                    case DataLogKey.Fb:
                    case DataLogKey.Sa:
                    case DataLogKey.Tilt:
                    case DataLogKey.JamiValue:
                    case DataLogKey.JamiValuePlus:
                    case DataLogKey.JamiValueMinus:
                        logData.KeyName = mediaName + " " + this.GetType().Name + " " + layerName + " " + pair.Value[0];
                        logData.KeyType = pair.Value[1];
                        logData.Value = pair.Value[2];
                        // Inner and Outer store the PSN, the rough and fine FB/SA, the tilt and
                        // the main jami value. Their plus and minus values are never measured, so
                        // they are not stored.
                        if (Regex.IsMatch(layerName, ".*Inner.*") | Regex.IsMatch(layerName, ".*Outer.*"))
                        {
                            switch (pair.Key)
                            {
                                case DataLogKey.Psn:       
                                case DataLogKey.RoughFb:
                                case DataLogKey.RoughSa:
                                case DataLogKey.Fb:        
                                case DataLogKey.Sa:        
                                case DataLogKey.Tilt:      
                                case DataLogKey.JamiValue: 
                                    DriveFtDataLog.Instance.Store(logData);
                                    break;
                                default:
                                    break;
                            }
                        }
                        else if (Regex.IsMatch(layerName, ".*Middle.*"))
                        {
                            // Middle stores only the PSN and the three jami readings, because it
                            // runs no FB/SA or tilt step.
                            switch (pair.Key)
                            {
                                case DataLogKey.Psn:
                                case DataLogKey.JamiValue:      
                                case DataLogKey.JamiValuePlus:  
                                case DataLogKey.JamiValueMinus: 
                                    DriveFtDataLog.Instance.Store(logData);
                                    break;
                                default:
                                    break;
                            }
                        }
                        // Every value is reset, including those that were not stored, so a failed
                        // run leaves nothing behind for the next call.
                        pair.Value[2] = "-";
                        break;
                }
            }
        }

        #endregion

        #endregion

    }
}
