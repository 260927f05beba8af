/*
 * Runs a two-point seek aging test on an optical drive for one named medium and turns the drive's
 * answer into pass or fail results and data-log entries. Setup must be called first to pair each
 * medium's request settings with its spec, and SetupDInfo must be called first for media that also
 * run the DInfo check. RequestAndResponse sets the read speed and does a primer read, then starts
 * the two-point aging and judges the counts, times and status it gets back. On an access-time or
 * read error it can widen both LBAs once and run again. A SLED gain written to the drive EEPROM
 * for "ElDec" media is put back on every path.
 */
using LanteVo.Command.Cdb;
using LanteVo.Command.Diag;
using LanteVo.Command.Diag.Interface;
using LanteVo.Common;
using LanteVo.Common.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace LanteVo.Command.Drive
{
  /// <summary>
  /// Holds the media tables filled by the Setup methods and the data-log values that
  /// RequestAndResponse writes and stores, so one instance carries state from the setup calls into
  /// each test run.
  /// </summary>
  internal class TwoPointSeek : DriveBase
  {
    //-------------------------------------------------------------
    // [ConstantDataMember]
    //-------------------------------------------------------------

    private const string InspectionShort = "2PS_";
    /// <summary>
    /// The numbers set the order of the data-log loop in RequestAndResponse: Max is 16, Ave is 17
    /// and SlowDownCount is 18, while DInfoCheck is 0 and DInfoErrorCode is 1, so a loop from Max
    /// up to SlowDownCount covers only Max and Ave.
    /// </summary>
    private enum DataLogKey
    {
      DInfoCheck, DInfoErrorCode,
      /// <summary>
      /// SlowDownCount is used as the loop's upper bound, so a key added between Ave and
      /// SlowDownCount would also be stored by that loop.
      /// </summary>
      Max = 16, Ave = 17, SlowDownCount = 18
    }
    /// <summary>
    /// Each entry is { item name, unit, value }, and the value starts as "-". RequestAndResponse
    /// overwrites index 2, and StoreDataLog sends all three. Entries live on the instance, so a
    /// value stays from the previous run until it is overwritten.
    /// </summary>
    private Dictionary<DataLogKey, string[]> dataLogDic = new Dictionary<DataLogKey, string[]>()
    {{DataLogKey.DInfoCheck,     new string[]{ "DInfoCheck",       "[N/A]",  "-" } },
     {DataLogKey.DInfoErrorCode, new string[]{ "DInfoErrorCode",   "[N/A]",  "-" } },
     {DataLogKey.Max,            new string[]{ "2PointMax",        "[msec]", "-" } },
     {DataLogKey.Ave,            new string[]{ "2PointAve",        "[msec]", "-" } },
     {DataLogKey.SlowDownCount,  new string[]{ "2PointSlowDownCount", "[dec]", "-"} }
    };

    /// <summary>
    /// These arrays are big-endian CDB fields. The DVD primer read uses LBA 0 with a transfer
    /// length of 0x0010 blocks, and the BD read uses lbaA with 0x0020 blocks.
    /// </summary>
    private readonly byte[] read10DvdAddress = new byte[]{ 0x00,0x00,0x00,0x00 };
    private readonly byte[] read10DvdLength = new byte[]{ 0x00,0x10 };
    private readonly byte[] read10BdLength = new byte[]{ 0x00,0x20 };
    /// <summary>
    /// These are the three-byte buffer offset and three-byte length given to ReadEeprom and
    /// WriteEeprom for the SLED gain on "ElDec" media. The same pair is used to save, write and
    /// restore, so all three touch the same bytes.
    /// </summary>
    private readonly byte[] vepAddress = new byte[]{0x00,0x03,0x09};
    private readonly byte[] vepDataLength = new byte[]{0x00,0x00,0x01};
    /// <summary>
    /// This is compared with the drive's IsRetried result to choose which max-time limit an
    /// access-time-over failure is judged against.
    /// </summary>
    private readonly int retried = 1;
    //-------------------------------------------------------------
    // [PrivateDataMember]
    //-------------------------------------------------------------
    private const string DVD = "DVD";
    private const string BD = "BD";
    private const string BdRomDl = "BD-ROM_DL";
    private const string BdRDl = "BD-R_DL";
    private const string BdRomTlL0L2 = "BD-ROM_TL_L0L2";
    /// <summary>
    /// Maps a media name to its setup request and its response spec. It is filled only by Setup,
    /// and RequestAndResponse looks up both the run's medium and every response key here.
    /// </summary>
    private Dictionary<string, Tuple<Common.JigJsonDrive.RequestTwoPointSeekSetup, Common.JigJsonDrive.ResponseTwoPointSeek>> mediaDic;
    /// <summary>
    /// Maps a key to a setup entry. The BD-ROM touch-log step searches these values for a
    /// BdModelNumber equal to the disc time stamp, and uses the matching key to pick the DInfo
    /// request.
    /// </summary>
    private Dictionary<string, Common.JigJsonDrive.RequestTwoPointSeekSetup> dinfoDic;

    //-------------------------------------------------------------
    // [InstanceHandler]
    //-------------------------------------------------------------

    /// <summary> Constructor </summary>
    /// <param name="diagCommand">Diag Command</param>
    public TwoPointSeek(DiagCommand diagCommand)
      : base(diagCommand)
    {
      // Both tables start empty, so RequestAndResponse fails with a missing-key error until Setup
      // has filled mediaDic.
      this.mediaDic = new Dictionary<string, Tuple<Common.JigJsonDrive.RequestTwoPointSeekSetup, Common.JigJsonDrive.ResponseTwoPointSeek>>();
      this.dinfoDic = new Dictionary<string, Common.JigJsonDrive.RequestTwoPointSeekSetup>();
    }

    //-------------------------------------------------------------
    // [PublicHandler]
    //-------------------------------------------------------------

    /// <summary>
    /// Setup.
    /// </summary>
    /// <param name="reqData">JsonData</param>
    /// <param name="resData">JsonData</param>
    /// <returns></returns>
    public async Task Setup(Dictionary<string, Common.JigJsonDrive.RequestTwoPointSeekSetup> reqData, Dictionary<string, Common.JigJsonDrive.ResponseTwoPointSeek> resData)
    {
      // Clearing first means each call replaces the whole table, and Add cannot meet a key left
      // over from an earlier call.
      this.mediaDic.Clear();
      foreach (var re in reqData)
      {
        // Only media present in both the request and the response dictionaries are kept. A request
        // with no matching spec is dropped without notice.
        if (resData.ContainsKey(re.Key))
        {
          var spec = resData[re.Key];
          this.mediaDic.Add(re.Key, new Tuple<Common.JigJsonDrive.RequestTwoPointSeekSetup, Common.JigJsonDrive.ResponseTwoPointSeek>(re.Value, spec));
        }
      }

      // Task.Delay(0) finishes at once, so the method runs synchronously and only keeps the
      // awaitable signature.
      this.ResetDataLogItemName();
      await Task.Delay(0);
    }

    /// <summary>
    /// Setup. (DInfo Check 用)
    /// </summary>
    /// <param name="reqData">JsonData</param>
    /// <param name="resData">JsonData</param>
    /// <returns></returns>
    public async Task SetupDInfo(Dictionary<string, Common.JigJsonDrive.RequestTwoPointSeekSetup> reqData, Dictionary<string, Common.JigJsonDrive.ResponseTwoPointSeek> resData)
    {
      // As in Setup, the table is rebuilt on each call, and only keys found in both inputs are
      // kept. Just the request part is stored, because only its DInfo and BdModelNumber fields are
      // read later.
      this.dinfoDic.Clear();
      foreach (var re in reqData)
      {
        if (resData.ContainsKey(re.Key))
        {
          this.dinfoDic.Add(re.Key, re.Value);
        }
      }
      await Task.Delay(0);
    }

    /// <summary>
    /// Request And Response.
    /// </summary>
    /// <param name="reqData">JsonData</param>
    /// <param name="resData">JsonData</param>
    /// <returns></returns>
    public async Task RequestAndResponse(Dictionary<string, Common.JigJsonDrive.AutoRetryRequestData> reqData, Dictionary<string, Common.JigJsonDrive.ResponseData> resData)
    {
      string className = this.GetType().Name;
      string funcName = nameof(this.RequestAndResponse);
      JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

      // The first request key names the medium for the whole run. An empty reqData throws here,
      // before the try, so neither the exception wrapping nor the finally data-log step runs.
      var mediaName = reqData.Keys.First();
      // When true, a non-finished status gets the detailed error-code handling and one LBA-shifted
      // retry. When false, any non-finished status simply fails.
      var readLpmFlag = reqData[mediaName].IsAutoRetry;
      var sledTimeData = default(byte[]);
      var seekTimeData = default(byte[]);

      try
      {
        // DiagIf準備
        var diagIf = new DiagIf(this.DiagCommand);

        // 変数定義
        byte[] lbaA = null; byte[] lbaB = null;
        bool autoRetryFlag = false;
        bool sledGainChanged = false;

        // データログ項目名をメディア名で更新
        this.UpdateDataLogItemName(mediaName);

        // 送信データ
        var req0 = this.mediaDic[mediaName].Item1;
        var req1 = this.mediaDic[mediaName].Item2;

        // 受信データ(ResponseJigの情報)
        var responseMediaNameList = resData.Keys.ToArray();
        // The specs are looked up by the response keys, but the values come from mediaDic. Every
        // key in resData must therefore have been kept by Setup, or this loop throws.
        var responseDataDictionary = new Dictionary<string, Common.JigJsonDrive.ResponseTwoPointSeek>();
        foreach (var item in responseMediaNameList)
        {
          responseDataDictionary.Add(item, this.mediaDic[item].Item2);
        }

        // リクエストデータの変数化
        lbaA = JigExtensions.HexChange2Byte(req0.Lba_A);
        lbaB = JigExtensions.HexChange2Byte(req0.Lba_B);

        /////////////
        // ↑提供 //
        /////////////

        while (true)
        {
          try
          {
            /////////////
            // ↓JIG //
            /////////////

            seekTimeData = null;

            /////////////////////
            // Asyncメソッド実行
            /////////////////////

            if (mediaName.Contains(DVD))
            {
              // DVD media set the read speed and do a primer read at LBA 0 before the aging
              // starts. The "DVD" check comes before "BD", so a name containing both takes this
              // path.
              await this.ZalvirioSetReadSpeed(diagIf, Convert.ToByte(req0.SpeedType, 16), JigExtensions.HexChange2Byte(req0.Speed));
              await this.Read10(diagIf, this.read10DvdAddress, this.read10DvdLength);
              await Task.Delay(300);
            }
            else if (mediaName.Contains(BD))
            {
              // This 4-second wait happens only on the retry pass, only when the TwoPointRetry
              // setting is on, and only for BD-ROM dual-layer or BD-R dual-layer media.
              if (autoRetryFlag && LanteVo.Properties.Settings.Default.TwoPointRetry
                  && (mediaName.Contains(BdRomDl) || mediaName.Contains(BdRDl)))
              {
                await Task.Delay(4 * 1000);
              }
              await this.ZalvirioSetReadSpeed(diagIf, Convert.ToByte(req0.SpeedType, 16), JigExtensions.HexChange2Byte(req0.Speed));
              // Unlike DVD, BD media do their primer read at lbaA, which on the retry pass is
              // already the shifted address.
              await this.Read10(diagIf, lbaA, this.read10BdLength);
              await Task.Delay(300);

              // For "ElDec" media, the SLED gain is overwritten for the aging and restored
              // afterwards. sledTimeData keeps the original bytes for the restore in this method
              // and in the catch handler.
              if (mediaName.Contains("ElDec"))
              {
                // The first pass reads the gain from the EEPROM. The retry pass reuses the bytes
                // saved on the first pass, since the restore has already written them back.
                byte[] sledGain = !autoRetryFlag ? await this.ReadEeprom(diagIf, this.vepAddress, this.vepDataLength) : sledTimeData;
                sledTimeData = sledGain;
                // A missing SledGain fails before any EEPROM write, and sledGainChanged stays
                // false, so the catch handler does not restore anything.
                if (!string.IsNullOrEmpty(req0.SledGain))
                {
                  JigLogManager.Instance.SetInfoAsync("SLED Gain: " + req0.SledGain);
                  await this.WriteEeprom(diagIf, this.vepAddress, this.vepDataLength, JigExtensions.HexChange2Byte(req0.SledGain));
                  sledGainChanged = true;
                }
                else
                {
                  // This flag is set only after the write succeeds, so the catch handler restores
                  // the gain only when it was actually changed.
                  throw new ArgumentException("SLED Gain is not set in json file");
                }
              }
            }
            else
            {
              // A media name that contains neither "DVD" nor "BD" cannot be tested, so the run
              // fails here.
              throw new ArgumentNullException("There is no data.");
            }

            ////////////////
            // ↓二点駆動 //
            ////////////////
            DiagIf.StartDriveAgingRequestData driveAgingReq = new DiagIf.StartDriveAgingRequestData()
            {
              AgingType = (int)DiagIf.AgingType.TwoPointRead,
              MediaType = (int)this.GetStartDriveAgingDiscMedia(mediaName),
              SpeedType = Convert.ToInt32(req0.SpeedType, 16),
              Speed = Convert.ToUInt32(req0.Speed, 16),
              LbaA = BitConverter.ToUInt32(lbaA.Reverse().ToArray<byte>(), 0),
              LbaB = BitConverter.ToUInt32(lbaB.Reverse().ToArray<byte>(), 0),
              NumberOfTrials = (uint)Convert.ToUInt16(req0.N),
              AgingTimeout = Convert.ToUInt32(req0.AgingCountUpdateTime_D),
              AccessLength = Convert.ToUInt32(req0.Len),
              MaxAccessTimeSpec = Convert.ToUInt32(req0.MaxAccessTime_A),
              AverageAccessTimeSpec = Convert.ToUInt32(req0.AveAccessTime_B),
              Fua = (int)Common.JigJsonDrive.RequestTwoPointSeekSetup.FuaBit.Enabled,
              RetryThresholdTime = Convert.ToUInt32(req0.RetryJudgeTime_C),
              SleepTimeBeforeRetry = Convert.ToUInt32(req0.BeforeRetrySleepTime_E),
            };

            // This response object is passed to StartDriveAging together with the request, and its
            // Judge text lists "finished" and "error" as its two outcomes.
            Common.JigJsonDiag.ResponseData diagResponse = new Common.JigJsonDiag.ResponseData()
            {
              Judge = "finished|error",
            };

            // These log lines show the values actually sent to the drive, with the speed type as
            // two hex digits, the speed as four and each LBA as eight.
            JigLogManager.Instance.SetInfoAsync("<<<<< agingType : " + driveAgingReq.AgingType);
            JigLogManager.Instance.SetInfoAsync("<<<<< speedType : " + driveAgingReq.SpeedType?.ToString("X2") + "h");
            JigLogManager.Instance.SetInfoAsync("<<<<< speed : " + driveAgingReq.Speed?.ToString("X4") + "h");
            JigLogManager.Instance.SetInfoAsync("<<<<< lba : " + driveAgingReq.LbaA?.ToString("X8") + "h");
            JigLogManager.Instance.SetInfoAsync("<<<<< lbb : " + driveAgingReq.LbaB?.ToString("X8") + "h");
            JigLogManager.Instance.SetInfoAsync("<<<<< numberOfTrials: " + driveAgingReq.NumberOfTrials);
            JigLogManager.Instance.SetInfoAsync("<<<<< agingTimeout : " + driveAgingReq.AgingTimeout?.ToString() + "ms");
            JigLogManager.Instance.SetInfoAsync("<<<<< accessLength : " + driveAgingReq.AccessLength);
            JigLogManager.Instance.SetInfoAsync("<<<<< maxAccessTimeSpec : " + driveAgingReq.MaxAccessTimeSpec + "ms");
            JigLogManager.Instance.SetInfoAsync("<<<<< averageAccessTimeSpec: " + driveAgingReq.AverageAccessTimeSpec + "ms");
            JigLogManager.Instance.SetInfoAsync("<<<<< fua: " + driveAgingReq.Fua);
            JigLogManager.Instance.SetInfoAsync("<<<<< retryThresholdTime: " + driveAgingReq.RetryThresholdTime);
            JigLogManager.Instance.SetInfoAsync("<<<<< sleepTimeBeforeRetry: " + driveAgingReq.SleepTimeBeforeRetry);

            // This call uses the DiagIf property, not the local diagIf used for the CDB commands.
            // Its Parameter carries the status, error code, sense data, access times and optional
            // seek-time log that the rest of the pass judges.
            DiagIf.StartDriveAgingResponseData result = await this.DiagIf.StartDriveAging(driveAgingReq, diagResponse);

            (string, string) senseCode = JigNgDialogMsgMaker.Drive.SenseCode((result.Parameter.SenseKey, result.Parameter.Asc, result.Parameter.Ascq));
            JigLogManager.Instance.SetInfoAsync("##### " + senseCode.Item1 + ": " + senseCode.Item2);

            if (result.Parameter.AverageAccessTimeA != null) { JigLogManager.Instance.SetInfoAsync("##### Ave Access Time A : Result : " + result.Parameter.AverageAccessTimeA); }
            if (result.Parameter.MaxAccessTimeA != null) { JigLogManager.Instance.SetInfoAsync("##### Max Access Time A : Result : " + result.Parameter.MaxAccessTimeA); }
            if (result.Parameter.MinAccessTimeA != null) { JigLogManager.Instance.SetInfoAsync("##### Min Access Time A : Result : " + result.Parameter.MinAccessTimeA); }
            if (result.Parameter.AverageAccessTimeB != null) { JigLogManager.Instance.SetInfoAsync("##### Ave Access Time B : Result : " + result.Parameter.AverageAccessTimeB); }
            if (result.Parameter.MaxAccessTimeB != null) { JigLogManager.Instance.SetInfoAsync("##### Max Access Time B : Result : " + result.Parameter.MaxAccessTimeB); }
            if (result.Parameter.MinAccessTimeB != null) { JigLogManager.Instance.SetInfoAsync("##### Min Access Time B : Result : " + result.Parameter.MinAccessTimeB); }
            if (result.Parameter.NumberOfTrials != null) { JigLogManager.Instance.SetInfoAsync("##### Number of Trials Result : " + result.Parameter.NumberOfTrials); }
            if (result.Parameter.LastAccessLba != null) { JigLogManager.Instance.SetInfoAsync("##### Last Access LBA : " + result.Parameter.LastAccessLba); }
            // The slow-down count is recorded for the data log only when the drive reports one, so
            // a run that gets none keeps the earlier value.
            if (result.Parameter.MaxSlowDownCount != null)
            {
              JigLogManager.Instance.SetInfoAsync("##### Max Slow Down Count : " + result.Parameter.MaxSlowDownCount);
              this.dataLogDic[DataLogKey.SlowDownCount][2] = result.Parameter.MaxSlowDownCount?.ToString();
            }
            if (result.Parameter.IsRetried != null) { JigLogManager.Instance.SetInfoAsync("##### Is Retried : " + result.Parameter.IsRetried); }
            if (result.Parameter.SenseLogBeforeRetry != null) { JigLogManager.Instance.SetInfoAsync("##### Sense Log Before Retry : " + result.Parameter.SenseLogBeforeRetry.ToByteString()); }

            // The Max log value is the larger of the A-side and B-side maximum access times, and a
            // missing side counts as 0. For example, MaxA 120 and MaxB 95 give "120". Ave is
            // worked out the same way.
            uint max = (uint)(result.Parameter.MaxAccessTimeA ?? 0);
            uint maxb = (uint)(result.Parameter.MaxAccessTimeB ?? 0);
            this.dataLogDic[DataLogKey.Max][2] = (max > maxb ? max : maxb).ToString();
            uint ave = (uint)(result.Parameter.AverageAccessTimeA ?? 0);
            uint aveb = (uint)(result.Parameter.AverageAccessTimeB ?? 0);
            this.dataLogDic[DataLogKey.Ave][2] = (ave > aveb ? ave : aveb).ToString();
            // The log is copied into a new array, and seekTimeData was reset to null at the start
            // of the pass. A retry pass with no log therefore stores nothing from the failed first
            // pass.
            if (result.Parameter.SeekTimeLog != null)
            {
              // Get Seek Time イメージ情報取り出し
              seekTimeData = new byte[result.Parameter.SeekTimeLog.Length];
              Buffer.BlockCopy(result.Parameter.SeekTimeLog, 0, seekTimeData, 0, seekTimeData.Length);
            }


            // This restores the SLED gain saved before the aging run. It happens before any spec
            // check throws, so the EEPROM is restored whether the counts pass or not. If an
            // exception is thrown between the write and this line, the restore runs as the
            // exception leaves the loop.
            if (mediaName.Contains("ElDec"))
            {
              JigLogManager.Instance.SetInfoAsync("SLED Gain: " + sledTimeData.ToByteString());
              await this.WriteEeprom(diagIf, this.vepAddress, this.vepDataLength, sledTimeData);
              sledGainChanged = false;
            }

            // This spec check runs before the status check, so too many slow-downs fail as SpecNg
            // even when the status is "finished". A null or non-numeric MaxDecelerationNum throws
            // from int.Parse, and the outer catch wraps that error.
            if (result.Parameter.MaxSlowDownCount != null)
            {
              JigLogManager.Instance.SetInfoAsync("##### MaxSlowDownCount : " + result.Parameter.MaxSlowDownCount + " SPEC:[" + responseDataDictionary[mediaName].MaxDecelerationNum + "]");
              // For example, a count of 3 against a spec of "2" fails, while a count of 2 passes.
              if (result.Parameter.MaxSlowDownCount > int.Parse(responseDataDictionary[mediaName].MaxDecelerationNum))
              {
                // The throw and catch happen in place so that the ArgumentException becomes the
                // inner exception of a SpecNg JigCustomException with a spec-judge dialog line.
                // That exception then leaves the loop through its catch handler.
                try
                {
                  throw new ArgumentException("Judgement is false.");
                }
                catch (Exception ex)
                {
                  Common.JigCustomException jex = new Common.JigCustomException(
                      ex, Common.JigCustomException.CommandType.MoseDiag, Common.JigCustomException.NgTypeIndex.SpecNg);
                  jex.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(StartDriveAging)));

                  (string, string) message = Common.JigNgDialogMsgMaker.Common.SpecJudge(
                    nameof(result.Parameter.MaxSlowDownCount),
                    string.Format("{0}", result.Parameter.MaxSlowDownCount),
                    responseDataDictionary[mediaName].MaxDecelerationNum ?? string.Empty
                    );
                  jex.AddNgDialogIndividualMessage(message.Item1, message.Item2, true);
                  throw jex;
                }
              }
            }


            // Without auto-retry, any status other than "finished" throws a plain
            // ArgumentException. The outer catch turns it into a generic JigCustomException, with
            // no error-code detail.
            if (!readLpmFlag)
            {
              if (!result.Parameter.Status.Equals("finished")) { throw new ArgumentException("Judgement is false."); }
            }
            else
            {
              // With auto-retry on, the error code picks one of four ways to fail, and only
              // access-time-over or read errors can lead to the single retry.
              if (!result.Parameter.Status.Equals("finished"))
              {
                string addonMsg = string.Empty;
                // ErrorCode is read through .Value, so a non-finished status is expected to come
                // with an error code. It is logged as eight hex digits.
                string message = "Start Drive Aging ErrorCode : 0x" + (result.Parameter.ErrorCode.Value).ToString("X8");
                JigLogManager.Instance.SetErrorAsync(message);

                Dictionary<string, Tuple<string, string>> specsAndRealValues = new Dictionary<string, Tuple<string, string>>();

                // JigCustomExceptions thrown inside keep their SpecNg type through the rethrow
                // below. Any other exception, including a FormatException or an overflow while
                // shifting LBAs, becomes a CommandResponseStatusNg with sense, trial and LBA
                // details.
                try
                {
                  // A drive aging timeout is reported as SpecNg against the timeout code. It is
                  // never retried, even on the first pass.
                  if (this.DiagIf.JudgeDiagErrorCode(result.Parameter.ErrorCode.Value, DiagIf.DriveErrorCodeEnum.DriveAgingTimeOutError, out addonMsg))
                  {
                    try
                    {
                      JigLogManager.Instance.SetErrorAsync(message + ", " + addonMsg);
                      throw new FormatException(message + ", " + addonMsg);
                    }
                    catch (Exception ex)
                    {
                      Common.JigCustomException jex = new Common.JigCustomException(
                          ex, Common.JigCustomException.CommandType.MoseDiag, Common.JigCustomException.NgTypeIndex.SpecNg);
                      jex.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(StartDriveAging)));

                      var msg = Common.JigNgDialogMsgMaker.Common.SpecJudge("DriveAgingTimeOut", result.Parameter.ErrorCode.ToString(), DiagIf.DriveErrorCodeEnum.DriveAgingTimeOutError.ToString());
                      jex.AddNgDialogIndividualMessage(msg.Item1, msg.Item2, true);
                      throw jex;
                    }
                  }
                  else if (this.DiagIf.JudgeDiagErrorCode(result.Parameter.ErrorCode.Value, DiagIf.DriveErrorCodeEnum.DriveAccessTimeOverError, out addonMsg)
                    || this.DiagIf.JudgeDiagErrorCode(result.Parameter.ErrorCode.Value, DiagIf.DriveErrorCodeEnum.DriveAgingReadError, out addonMsg))
                  {
                    // addonMsg is an out value, so after the || it holds the text from whichever
                    // JudgeDiagErrorCode call ran last.
                    JigLogManager.Instance.SetErrorAsync(message + ", " + addonMsg);

                    // The access-time spec details are gathered only for access-time-over errors.
                    // A read error reaches the retry or the failure with specsAndRealValues left
                    // empty.
                    if (this.DiagIf.JudgeDiagErrorCode(result.Parameter.ErrorCode.Value, DiagIf.DriveErrorCodeEnum.DriveAccessTimeOverError, out addonMsg))
                    {
                      string maxTimeA = string.Empty;
                      string maxTimeLogMessage = string.Empty;
                      string maxTimeLogMessage2 = string.Empty;

                      // If the drive says it retried internally, the max-time limit is
                      // RetryJudgeTime_C; otherwise it is MaxAccessTime_A. Both A and B are
                      // compared with the chosen limit, and the averages always use
                      // AveAccessTime_B.
                      if (result.Parameter.IsRetried.Equals(retried))
                      {
                        maxTimeA = req0.RetryJudgeTime_C;
                        maxTimeLogMessage = "Seek Time Max A when retry exceeds the maximum value. Result : ";
                        maxTimeLogMessage2 = "Seek Time Max B when retry exceeds the maximum value. Result : ";
                      }
                      else
                      {
                        maxTimeA = req0.MaxAccessTime_A;
                        maxTimeLogMessage = "Seek Time Max A exceeds the maximum value. Result : ";
                        maxTimeLogMessage2 = "Seek Time Max B exceeds the maximum value. Result : ";
                      }

                      // A null result value makes the lifted > comparison false, so a missing time
                      // is never listed. For example, MaxAccessTimeA 180 against a limit "150" is
                      // listed as ("180", "150").
                      if (result.Parameter.MaxAccessTimeA > uint.Parse(maxTimeA))
                      {
                        JigLogManager.Instance.SetErrorAsync(maxTimeLogMessage + Convert.ToString(result.Parameter.MaxAccessTimeA) + " /  Max : " + maxTimeA);

                        specsAndRealValues.Add("MaxAccessTimeA", new Tuple<string, string>(Convert.ToString(result.Parameter.MaxAccessTimeA) ?? "", maxTimeA));
                      }
                      if (result.Parameter.MaxAccessTimeB > uint.Parse(maxTimeA))
                      {
                        JigLogManager.Instance.SetErrorAsync(maxTimeLogMessage2 + Convert.ToString(result.Parameter.MaxAccessTimeB) + " /  Max : " + maxTimeA);

                        specsAndRealValues.Add("MaxAccessTimeB", new Tuple<string, string>(Convert.ToString(result.Parameter.MaxAccessTimeB) ?? "", maxTimeA));
                      }
                      if (result.Parameter.AverageAccessTimeA > uint.Parse(req0.AveAccessTime_B))
                      {
                        JigLogManager.Instance.SetErrorAsync("Seek Time Average A exceeds the maximum value. Result : " + Convert.ToString(result.Parameter.AverageAccessTimeA) + " /  Max : " + req0.AveAccessTime_B);

                        specsAndRealValues.Add("AverageAccessTimeA", new Tuple<string, string>(Convert.ToString(result.Parameter.AverageAccessTimeA) ?? "", req0.AveAccessTime_B));
                      }
                      if (result.Parameter.AverageAccessTimeB > uint.Parse(req0.AveAccessTime_B))
                      {
                        JigLogManager.Instance.SetErrorAsync("Seek Time Average B exceeds the maximum value. Result : " + Convert.ToString(result.Parameter.AverageAccessTimeB) + " /  Max : " + req0.AveAccessTime_B);

                        specsAndRealValues.Add("AverageAccessTimeB", new Tuple<string, string>(Convert.ToString(result.Parameter.AverageAccessTimeB) ?? "", req0.AveAccessTime_B));
                      }
                    }

                    // The retry runs only once: autoRetryFlag is set before continue, so a second
                    // failure goes to the else branch. The spec details gathered on the first pass
                    // are dropped when the loop starts again.
                    if (readLpmFlag && !autoRetryFlag)
                    {
                      autoRetryFlag = true;

                      // The signed hex delta is added to the current LBA. For example, lbaA
                      // {00,01,00,00} reversed on a little-endian host reads as 0x00010000 =
                      // 65536, and a delta "-10" gives -16. The sum 65520 is turned back into
                      // big-endian {00,00,FF,F0}.
                      long lbaOffset = ParseSignedHex(req0.DeltaLba_A);
                      JigLogManager.Instance.SetInfoAsync("SPEC:[DeltaLbaA: " + (req0.DeltaLba_A ?? string.Empty) + "]");
                      // checked makes a sum below 0 or above uint.MaxValue throw OverflowException
                      // instead of wrapping around. That exception is caught below as a
                      // CommandResponseStatusNg failure.
                      lbaA = BitConverter
                              .GetBytes(checked((uint)(BitConverter.ToUInt32(lbaA.Reverse().ToArray<byte>(), 0) + lbaOffset)))
                              .Take(4)
                              .Reverse()
                              .ToArray<byte>();
                      JigLogManager.Instance.SetDebugAsync("LBA:[0x" + lbaA.ToByteString() + "]");

                      // LBA B is shifted the same way with its own delta, so the two seek points
                      // can move by different amounts.
                      long lbaOffsetB = ParseSignedHex(req0.DeltaLba_B);
                      JigLogManager.Instance.SetInfoAsync("SPEC:[DeltaLbaB: " + (req0.DeltaLba_B ?? string.Empty) + "]");
                      lbaB = BitConverter
                              .GetBytes(checked((uint)(BitConverter.ToUInt32(lbaB.Reverse().ToArray<byte>(), 0) + lbaOffsetB)))
                              .Take(4)
                              .Reverse()
                              .ToArray<byte>();
                      JigLogManager.Instance.SetDebugAsync("LBB:[0x" + lbaB.ToByteString() + "]");

                      // continue starts the next pass of the while loop. For "ElDec" media the
                      // gain was already restored above this point, so the next pass saves nothing
                      // new and writes the requested gain again.
                      continue;
                    }
                    else
                    {
                      // Each collected limit that was exceeded becomes one spec-judge line in the
                      // dialog. A read error, or a second failure with no exceeded value, gives
                      // the SpecNg exception with no individual lines.
                      try
                      {
                        throw new ArgumentException("Judgement is false.");
                      }
                      catch (Exception ex)
                      {
                        Common.JigCustomException jex = new Common.JigCustomException(
                            ex, Common.JigCustomException.CommandType.MoseDiag, Common.JigCustomException.NgTypeIndex.SpecNg);
                        jex.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(StartDriveAging)));

                        foreach (var pair in specsAndRealValues)
                        {
                          (string, string) message2 = Common.JigNgDialogMsgMaker.Common.SpecJudge(pair.Key, pair.Value.Item1 ?? "", pair.Value.Item2 ?? "");
                          jex.AddNgDialogIndividualMessage(message2.Item1, message2.Item2, true);
                        }
                        throw jex;
                      }
                    }
                  }
                  else if (this.DiagIf.JudgeDiagErrorCode(result.Parameter.ErrorCode.Value, DiagIf.DriveErrorCodeEnum.DriveAgingError, out addonMsg))
                  {
                    // A general aging error and any unknown error code both throw FormatException.
                    // The catch below turns that into a CommandResponseStatusNg result.
                    JigLogManager.Instance.SetErrorAsync(message + ", " + addonMsg);
                    throw new FormatException(message + ", " + addonMsg);
                  }
                  else
                  {
                    JigLogManager.Instance.SetErrorAsync(message);
                    throw new FormatException(message);
                  }
                }
                catch (Common.JigCustomException)
                {
                  // Exceptions that are already typed, such as the SpecNg ones built above, pass
                  // through unchanged so their NG type and dialog lines are kept.
                  throw;
                }
                catch (Exception ex)
                {
                  // Builds the failure shown to the operator from the status and error code, the
                  // sense key text, the requested trial count, and the last accessed LBA and retry
                  // flag when the drive gave them.
                  Common.JigCustomException jex = new Common.JigCustomException(
                      ex, Common.JigCustomException.CommandType.MoseDiag, Common.JigCustomException.NgTypeIndex.CommandResponseStatusNg);
                  jex.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(StartDriveAging)));

                  var msgs = Common.JigNgDialogMsgMaker.Diag.GetDiagCommandResponse(
                    Common.JigStoreCmdResponse.Diag.UpdateDriveFirmwareVersion.Data, result.Parameter.Status, result.Parameter.ErrorCode);
                  jex.AddNgDialogIndividualMessage(msgs, true);

                  jex.AddNgDialogIndividualMessage(senseCode.Item1, senseCode.Item2, true);

                  jex.AddNgDialogIndividualMessage("number of trials", "  " + req0.N, true);

                  // The LBA is shown as eight hex digits, the same format the request log uses.
                  if (result.Parameter.LastAccessLba != null && !string.IsNullOrEmpty(result.Parameter.LastAccessLba.ToString()))
                    jex.AddNgDialogIndividualMessage("Last Access LBA", "  0x" + result.Parameter.LastAccessLba.Value.ToString("X8"), true);

                  if (result.Parameter.IsRetried != null && !string.IsNullOrEmpty(result.Parameter.IsRetried.ToString()))
                    jex.AddNgDialogIndividualMessage("Is Retried", "  " + result.Parameter.IsRetried, true);

                  if (!string.IsNullOrEmpty(addonMsg))
                  {
                    jex.AddErrorMessage(addonMsg);
                  }
                  throw jex;
                }
              }
            }
            // Clearing these ends the pass, and break is reached only when no check above has
            // thrown or continued.
            result = null;
            senseCode = default((string, string));

            /////////////
            // ↑JIG //
            /////////////
            break;
          }
          catch
          {
            // Every exception leaving a pass goes through here. If the requested gain was written
            // and not yet restored, the saved bytes are written back before the exception goes on.
            if (sledGainChanged)
            {
              JigLogManager.Instance.SetInfoAsync("SLED Gain: " + sledTimeData.ToByteString());
              await this.WriteEeprom(diagIf, this.vepAddress, this.vepDataLength, sledTimeData);
              sledGainChanged = false;
            }
            // throw keeps the original exception and its stack for the outer catch, which wraps it
            // after updating the retry holder.
            throw;
          }
        }

        // The seek-time log is stored only after a pass that succeeded, keyed by this class name,
        // the "2PS_" prefix and the extracted media name.
        if (seekTimeData != null)
        {
          JigLogManager.Instance.SetInfoAsync("Get Seek Time Log.");
          // Media names that contain "BD-ROM_TL_L0L2" also run the DInfo check, and this happens
          // only after the two-point seek has passed.
          TwoPointSeekTimeLog.Instance.Store(this.GetType().Name, InspectionShort, this.ExtractMediaName(mediaName), seekTimeData);
        }

        ///////////////////////
        // For BD-ROM Touch Log
        if (mediaName.Contains(BdRomTlL0L2))
        {
          string bdModelNumber = string.Empty;
          var bdModelNumbers = new List<string>();

          // BDInfo取得
          var getDiscInfoResultData = await this.GetDiscInfo();
          // The disc time stamp bytes become a string, and that string is matched against each
          // BdModelNumber in dinfoDic.
          string ccdTimeStamp = getDiscInfoResultData.TimeStamp.ResultData.ToByteString();

          // SMCにあるBDModelNumberとSpec情報から、対象のBDModelNumberをみつける
          foreach (var pair in this.dinfoDic)
          {
            // Model numbers are collected only up to the match, so the full list reaches the error
            // message only when nothing matches.
            bdModelNumbers.Add(pair.Value.BdModelNumber);
            if (pair.Value.BdModelNumber == ccdTimeStamp)
            {
              bdModelNumber = pair.Key;
              break;
            }
          }
          string bdModelLogMessage = "BD model number " + bdModelNumber + ". TimeStamp [" + ccdTimeStamp + "]";

          // If no entry matches, the run fails as SpecNg with the time stamp as the measured value
          // and the collected model numbers joined by "/" as the spec.
          if (string.IsNullOrEmpty(bdModelNumber))
          {
            try
            {
              JigLogManager.Instance.SetErrorAsync("Unknown " + bdModelLogMessage);
              throw new ArgumentException("Unknown " + bdModelLogMessage);
            }
            catch (Exception ex)
            {
              Common.JigCustomException jex = new Common.JigCustomException(
                  ex, Common.JigCustomException.CommandType.MoseDiag, Common.JigCustomException.NgTypeIndex.SpecNg);
              jex.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));

              (string, string) message2 = Common.JigNgDialogMsgMaker.Common.SpecJudge("BD model number", ccdTimeStamp ?? string.Empty, bdModelNumbers.Aggregate((i, j) => i + "/" + j) ?? string.Empty);
              jex.AddNgDialogIndividualMessage(message2.Item1, message2.Item2, true);
              throw jex;
            }
          }
          JigLogManager.Instance.SetInfoAsync(bdModelLogMessage);
          // The matching key picks the setup whose hex DInfo fields are parsed into the request.
          // Any non-hex field throws FormatException, and the outer catch wraps it.
          var targetSetup = this.dinfoDic[bdModelNumber];

          var dinfoReq = new DiagIf.DInfoCheckRequestData()
          {
            Disc = Convert.ToUInt32(targetSetup.DInfoDisc, 16),
            TypeASpeed = Convert.ToUInt32(targetSetup.DInfoTypeASpeed, 16),
            TypeAAddress = Convert.ToUInt32(targetSetup.DInfoTypeAAddress, 16),
            TypeBSpeed = Convert.ToUInt32(targetSetup.DInfoTypeBSpeed, 16),
            TypeBAddress = Convert.ToUInt32(targetSetup.DInfoTypeBAddress, 16),
            TypeCandDSpeed = Convert.ToUInt32(targetSetup.DInfoTypeCandDSpeed, 16),
            TypeCandDAddress = Convert.ToUInt32(targetSetup.DInfoTypeCandDAddress, 16),
            Range = Convert.ToUInt16(targetSetup.DInfoRange, 16),
          };

          // call DInfo Check diag
          var dinfoRes = await this.DiagIf.DInfoCheck(dinfoReq);

          // Set info to JigLog
          this.dataLogDic[DataLogKey.DInfoCheck][2] = "OK";
          // DInfoCheck is logged as "OK" once the diag call returns, before its error code is
          // read. A failing error code therefore still leaves an "OK" entry next to the
          // DInfoErrorCode entry.
          this.StoreDataLog(DataLogKey.DInfoCheck, ref mediaName);

          DInfoLog.Instance.Store(dinfoRes.DInfoResult);

          // A missing error code becomes an empty string, which counts as success. When there is a
          // code, it is shown as eight lowercase hex digits.
          string dinfoErrCode = dinfoRes.DInfoErrorCode?.ToString("x8") ?? string.Empty;
          try
          {
            // The code is logged to the data log before the throw, so the failing value is
            // recorded even though the run ends here.
            if (!string.IsNullOrEmpty(dinfoErrCode))
            {
              this.dataLogDic[DataLogKey.DInfoErrorCode][2] = dinfoErrCode;
              this.StoreDataLog(DataLogKey.DInfoErrorCode, ref mediaName);

              JigLogManager.Instance.SetErrorAsync("DInfo Error Code : 0x" + dinfoErrCode);
              throw new FormatException("DInfo Error Code : 0x" + dinfoErrCode);
            }
          }
          catch (Exception ex)
          {
            // This wraps the FormatException as a CommandResponseStatusNg result for the DInfo
            // check, with an error status line and the error code.
            Common.JigCustomException jex = new Common.JigCustomException(
                ex, Common.JigCustomException.CommandType.MoseDiag, Common.JigCustomException.NgTypeIndex.CommandResponseStatusNg);
            jex.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(DInfoCheck)));

            jex.AddNgDialogIndividualMessage("Result status", "  error", true);
            jex.AddNgDialogIndividualMessage("DInfo Error Code", "  0x" + dinfoErrCode, true);
            throw jex;
          }

          bdModelNumber = null;
          bdModelNumbers = null;
        }
        ///////////////////////

        // ローカル変数を消しておく
        diagIf = null;
        // Only the local variables are cleared. The instance tables and data-log values stay for
        // the next call.
        lbaA = null;
        lbaB = null;
        req0 = null;
        responseDataDictionary = null;
      }
      catch (Exception ex)
      {
        // Every failure inside the try ends here and is wrapped in a new JigCustomException. A
        // JigCustomException built above therefore becomes the inner exception of another one.
        JigRetryHolder.Instance.UpdateAllRetry();
        throw new Common.JigCustomException(ex);
      }
      finally
      {
        // The loop runs from Max (16) while key is below SlowDownCount (18), so it stores the Max
        // and Ave entries whether the run passed or failed. Because StoreDataLog takes mediaName
        // by ref, each call also changes the name that the next call receives.
        for (DataLogKey key = DataLogKey.Max; key < DataLogKey.SlowDownCount; key++)
        {
          this.StoreDataLog(key, ref mediaName);
        }

        JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
      }
    }

    //-------------------------------------------------------------
    // [PrivateHandler]
    //-------------------------------------------------------------

    /// <summary>
    /// ZALVIRIO_SetReadSpeed.
    /// </summary>
    /// <param name="diagIf">DiagIf</param>
    /// <param name="speedType">Speed type</param>
    /// <param name="speed">Speed</param>
    /// <returns></returns>
    private async Task ZalvirioSetReadSpeed(
        DiagIf diagIf, byte speedType, byte[] speed)
    {
      string className = this.GetType().Name;
      string funcName = nameof(this.ZalvirioSetReadSpeed);
      JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");
      try
      {
        // ZALVIRIO_SetReadSpeed ////////////////////////////////////////

        // CDB作成
        var cdbMng = new ZalvirioSetReadSpeed();
        // The speed type is one byte parsed from hex by the caller, and the speed is the
        // big-endian byte form of the hex speed string.
        var cdbReqData = new ZalvirioSetReadSpeed.RequestData()
        {
          SpeedType = speedType,
          Speed = speed
        };
        // The CDB class fills in the command bytes. The result is then converted into a diag
        // request and sent over the ATAPI transport.
        ZalvirioSetReadSpeed.RequestData cdbData = cdbMng.GetRequestCdbData(cdbReqData);

        // CDB実行
        var diagReq = this.CdbRequestToDiagRequest(cdbData);
        // The transport response is not checked here, so a failing command shows up only as an
        // exception from the transport call.
        await diagIf.TransportDriveAtapiCommand(diagReq);

        ////////////////////////////////////////////////////////////
      }
      catch (Common.JigCustomException)
      {
        throw;
      }
      catch (Exception ex)
      {
        // Errors that are already JigCustomException are rethrown unchanged above, and any other
        // exception is wrapped so the caller always gets one exception type. Read10, ReadEeprom
        // and WriteEeprom handle errors the same way.
        throw new Common.JigCustomException(ex);
      }
      finally
      {
        JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
      }
    }

    /// <summary>
    /// Read10.
    /// </summary>
    /// <param name="diagIf">DiagIf</param>
    /// <param name="address">LBA</param>
    /// <param name="length">Transfer Length</param>
    /// <returns></returns>
    private async Task Read10(DiagIf diagIf, byte[] address, byte[] length)
    {
      string className = this.GetType().Name;
      string funcName = nameof(this.Read10);
      JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");
      try
      {
        // Read10 ////////////////////////////////////////

        // CDB作成
        var cdbMng = new Cdb.Read();
        // Both values are raw big-endian arrays, a four-byte LBA and a two-byte block count, and
        // the caller supplies them.
        var cdbReqData = new Cdb.Read.RequestData()
        {
          LogicalBlockAddress = address,
          TransferLength = length
        };
        // The CDB class builds the READ(10) command from these fields before it is converted and
        // sent.
        Cdb.Read.RequestData cdbData = cdbMng.GetRequestCdbData(cdbReqData);

        // CDB実行
        var diagReq = this.CdbRequestToDiagRequest(cdbData);
        await diagIf.TransportDriveAtapiCommand(diagReq);

        ////////////////////////////////////////////////////////////
      }
      catch (Common.JigCustomException)
      {
        throw;
      }
      catch (Exception ex)
      {
        throw new Common.JigCustomException(ex);
      }
      finally
      {
        JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
      }
    }

    /// <summary>
    /// Read EEPROM.
    /// </summary>
    /// <param name="diagIf">DiagIf</param>
    /// <param name="offset">Buffer Offset</param>
    /// <param name="length">Parameter Length</param>
    /// <returns>Read Data</returns>
    private async Task<byte[]> ReadEeprom(DiagIf diagIf, byte[] offset, byte[] length)
    {
      string className = this.GetType().Name;
      string funcName = nameof(this.ReadEeprom);
      JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");
      try
      {
        // ReadEeprom ////////////////////////////////////////

        // CDB作成
        var cdbMng = new ReadBuff();
        // This is a buffer read in EEPROM mode. The offset and allocation length are passed
        // straight through as the caller's three-byte arrays.
        var cdbReqData = new ReadBuff.RequestData()
        {
          Mode = (uint)ReadBuff.Mode.ReadEeprom,
          BufferId = (uint)ReadBuff.BufferId.Eeprom,
          BufferOffset = offset,
          AllocationLen = length
        };
        var cdbData = cdbMng.GetRequestCdbData(cdbReqData);

        // CDB実行
        var diagReq = this.CdbRequestToDiagRequest(cdbData);
        var diagRes = await diagIf.TransportDriveAtapiCommand(diagReq);
        // The raw transfer data from the drive is decoded by the same CDB object that built the
        // request.
        var result = cdbMng.ExtractResponseCdbData(diagRes.TransferData);

        // The first returned byte is logged in decimal. An empty transfer makes First throw, and
        // the catch below wraps that error.
        JigLogManager.Instance.SetInfoAsync(
            "V.EEPROM:" + Convert.ToString(result.TransferData.First(), 10));

        ////////////////////////////////////////////////////////////
        return result.TransferData;
      }
      catch (Common.JigCustomException)
      {
        throw;
      }
      catch (Exception ex)
      {
        throw new Common.JigCustomException(ex);
      }
      finally
      {
        JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
      }
    }

    /// <summary>
    /// Write EEPROM.
    /// </summary>
    /// <param name="diagIf">DiagIf</param>
    /// <param name="offset">Buffer Offset</param>
    /// <param name="length">Parameter Length</param>
    /// <param name="transferData">Transfer Data</param>
    /// <returns></returns>
    private async Task WriteEeprom(DiagIf diagIf, byte[] offset, byte[] length, byte[] transferData)
    {
      string className = this.GetType().Name;
      string funcName = nameof(this.WriteEeprom);
      JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");
      try
      {
        // WriteEeprom ////////////////////////////////////////

        // CDB作成
        var cdbObj = new WriteBuffer();
        // The transfer data is written at the given EEPROM offset. The caller uses this both to
        // set the requested SLED gain and to write the saved bytes back.
        var cdbReqData = new WriteBuffer.RequestData()
        {
          Mode = (uint)WriteBuffer.Mode.WriteEeprom,
          BufferId = (uint)WriteBuffer.BufferId.Eeprom,
          BufferOffset = offset,
          ParameterLen = length,
          TransferData = transferData
        };
        // GetRequestCdbData returns the completed request, which replaces the one built above and
        // is the one sent.
        cdbReqData = cdbObj.GetRequestCdbData(cdbReqData);

        // CDB実行
        var diagReq = this.CdbRequestToDiagRequest(cdbReqData);
        await diagIf.TransportDriveAtapiCommand(diagReq);

        ////////////////////////////////////////////////////////////
      }
      catch (Common.JigCustomException)
      {
        throw;
      }
      catch (Exception ex)
      {
        throw new Common.JigCustomException(ex);
      }
      finally
      {
        JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
      }
    }

    /// <summary>
    /// Signed Hex String To Value.
    /// </summary>
    /// <param name="data">Sign and hex digits</param>
    /// <returns>Value</returns>
    internal static long ParseSignedHex(string data)
    {
      // The first character is taken as the sign and always dropped. Only "-" makes the result
      // negative, so "+1A" gives 26, "-1A" gives -26 and "1A" gives 0xA = 10. A null or empty
      // string throws before parsing.
      string sign = data.Substring(0, 1);
      string value = data.Substring(1, data.Length - 1);

      // The pattern is not anchored, so a "+" or "-" anywhere after the first character is
      // rejected. For example, "--5" and "+1-2" both throw here.
      if (Regex.IsMatch(value, "[+-].*"))
      {
        var msg = "Data is incorrect. Data:[data]";
        JigLogManager.Instance.SetErrorAsync(msg);
        throw new ArgumentException(msg);
      }
      else
      {
        // The remaining digits are read as unsigned hex, so values run from 0 to 0xFFFFFFFF and
        // anything longer or non-hex throws.
        uint valueI = uint.Parse(value, System.Globalization.NumberStyles.AllowHexSpecifier);

        // The multiplication is done as a long, so even "-FFFFFFFF" gives -4294967295 without
        // overflow.
        if (sign == "-")
        { return (long)unchecked(valueI) * (-1); }
        else
        { return (long)valueI; }
      }
    }

    /// <summary>
    /// Data Log Store.
    /// </summary>
    /// <param name="key">Key Name</param>
    /// <param name="mediaName">Media Name</param>
    private void StoreDataLog(DataLogKey key, ref string mediaName)
    {
      // The item name comes from the base class for this media name. When it is not empty it is
      // appended in parentheses, and because mediaName is by ref, the caller's variable keeps that
      // suffix after the call.
      var itemName = this.GetDataLogItemName(mediaName);
      mediaName = mediaName + (!string.IsNullOrEmpty(itemName) ? "(" + itemName + ")" : string.Empty);

      DriveFtDataLog.StoreProcess sp;
      sp = new DriveFtDataLog.StoreProcess();
      // Unknown keys are ignored. Because every DataLogKey value has an entry in dataLogDic, this
      // skip never happens with the current table.
      if (dataLogDic.ContainsKey(key))
      {
        // Underscores in the media name become spaces, and the stored key is that name plus the
        // item name, with the unit and current value taken from the same entry.
        sp.KeyName = mediaName.Replace('_', ' ') + " " + dataLogDic[key][0];
        sp.KeyType = dataLogDic[key][1];
        sp.Value = dataLogDic[key][2];
        DriveFtDataLog.Instance.Store(sp);
      }
    }
  }
}
