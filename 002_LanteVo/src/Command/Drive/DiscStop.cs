/*
 * Runs a disc stop on the drive, reads back how long the stop took, and judges that time against
 * optional minimum and maximum limits taken from JSON definitions. One of the three Setup methods
 * must be called first to fill the table for the drive type in use, pairing each request entry
 * with its response entry by media name. RequestAndResponse then picks one table from IsNDrive and
 * IsCex, looks up the first request key, and raises a SpecNg JigCustomException when the time is
 * out of range. Whatever the outcome, the measured time held in dataLogDic is written to the data
 * log.
 */
using LanteVo.Common;
using LanteVo.Command.Cdb;
using LanteVo.Command.Diag;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static LanteVo.Common.JigJsonDrive;
using LanteVo.Common.Log;

namespace LanteVo.Command.Drive
{
    /// <summary>
    /// DiscStopクラス。
    /// </summary>
    internal class DiscStop : DriveBase
    {
        //--------------------
        // Public Methods
        //--------------------
        /// <summary>
        /// DiscStopクラスのコンストラクタ。
        /// </summary>
        /// <param name="diagCommand">Diagコマンド</param>
        public DiscStop(DiagCommand diagCommand)
            : base(diagCommand)
        {
            // Three separate tables keep the setups of N drive, N drive testkit and T drive apart,
            // so calling one Setup method never clears another table.
            this.mediaDicNDrive = new Dictionary<string, Tuple<RequestData, ResponseDiscStop>>();
            this.mediaDicNDriveTestkit = new Dictionary<string, Tuple<RequestData, ResponseDiscStop>>();
            this.mediaDicTDrive = new Dictionary<string, Tuple<RequestData, ResponseDiscStop>>();
        }

        /// <summary>
        /// セットアップを行います。
        /// </summary>
        /// <param name="reqData">JSON定義のレクエストデータ</param>
        /// <param name="resData">JSON定義のレスポンスデータ</param>
        public async Task SetupNDrive(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseDiscStop> resData)
        {
            // Clearing first means each call replaces the table completely. Since reqData keys are
            // unique, the Add below cannot hit a duplicate key.
            this.mediaDicNDrive.Clear();

            // Request entries without a matching response key are dropped. A media name that is in
            // reqData but not in resData later fails the lookup in RequestAndResponse with
            // KeyNotFoundException.
            foreach (var reqEntry in reqData)
            {
                // JSONに記載されている結果のみ追加
                if (resData.ContainsKey(reqEntry.Key))
                {
                    var resEntry = resData[reqEntry.Key];
                    this.mediaDicNDrive.Add(reqEntry.Key, new Tuple<RequestData, ResponseDiscStop>(reqEntry.Value, resEntry));
                }
            }
            // Task.Delay(0) returns a completed task, so this await continues at once and the
            // method finishes synchronously.
            await Task.Delay(0);
            return;
        }

        /// <summary>
        /// セットアップを行います。
        /// </summary>
        /// <param name="reqData">JSON定義のレクエストデータ</param>
        /// <param name="resData">JSON定義のレスポンスデータ</param>
        public async Task SetupNDriveTestkit(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseDiscStop> resData)
        {
            // Same pairing as SetupNDrive, but into the table used when IsNDrive is true and IsCex
            // is false.
            this.mediaDicNDriveTestkit.Clear();

            foreach (var reqEntry in reqData)
            {
                // JSONに記載されている結果のみ追加
                if (resData.ContainsKey(reqEntry.Key))
                {
                    var resEntry = resData[reqEntry.Key];
                    this.mediaDicNDriveTestkit.Add(reqEntry.Key, new Tuple<RequestData, ResponseDiscStop>(reqEntry.Value, resEntry));
                }
            }
            await Task.Delay(0);
            return;
        }

        /// <summary>
        /// セットアップを行います。
        /// </summary>
        /// <param name="reqData">JSON定義のレクエストデータ</param>
        /// <param name="resData">JSON定義のレスポンスデータ</param>
        public async Task SetupTDrive(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseDiscStop> resData)
        {
            // Same pairing, into the table used whenever IsNDrive is false, whatever IsCex holds.
            this.mediaDicTDrive.Clear();

            foreach (var reqEntry in reqData)
            {
                // JSONに記載されている結果のみ追加
                if (resData.ContainsKey(reqEntry.Key))
                {
                    var resEntry = resData[reqEntry.Key];
                    this.mediaDicTDrive.Add(reqEntry.Key, new Tuple<RequestData, ResponseDiscStop>(reqEntry.Value, resEntry));
                }
            }
            await Task.Delay(0);
            return;
        }

        /// <summary>
        /// リクエスト処理とレスポンス処理を行います。
        /// </summary>
        /// <param name="reqData">JSON定義のレクエストデータ格納用のDictionary</param>
        /// <param name="resData">JSON定義のレスポンスデータ格納用のDictionary</param>
        public async Task RequestAndResponse(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseData> resData)
        {
            string className = this.GetType().Name;
            string methodName = "RequestAndResponse";

            JigLogManager.Instance.SetInfoAsync($"{className}.{methodName} Start");

            try
            {
                JigLogManager.Instance.SetInfoAsync($"$$$$$ Drive Type : {this.DriveTypeString}({JigStoreCmdResponse.Diag.ModelType.Data.ToString()})");

                // IsNDrive true and IsCex true gives mediaDicNDrive; IsNDrive true and IsCex false
                // gives mediaDicNDriveTestkit; IsNDrive false gives mediaDicTDrive.
                var mediaDic = this.IsNDrive ? ((this.IsCex) ? this.mediaDicNDrive : this.mediaDicNDriveTestkit) : this.mediaDicTDrive;
                // Only the first request key is used. An empty reqData makes First throw
                // InvalidOperationException, which the outer catch wraps like any other failure.
                string strMediaName = reqData.Keys.First();
                var reqEntry = mediaDic[strMediaName].Item1;
                var mediaRes = mediaDic[strMediaName].Item2;

                // The stop is issued before the time is read, so the value fetched afterwards
                // belongs to this stop.
                await this.DiscStop();

                uint stopTime = await this.GetDiscStopTime();
                // Slot 2 of the data log row holds the value. If an earlier step throws, the row
                // keeps its value from the previous call (or the initial dash on the first call),
                // and that is what the finally block stores.
                this.dataLogDic[DataLogKey.StopTime][2] = stopTime.ToString();

                string strLog = $"Stop Time: {stopTime}ms:";
                // An empty or null limit skips that side of the check. Example: Min "100" with a
                // measured 80 ms fails here, while 100 ms passes because the test is strictly less
                // than.
                if (!string.IsNullOrEmpty(mediaRes.DiscStopTimeMin))
                {
                    // Convert.ToUInt32 throws FormatException or OverflowException on text that is
                    // not a non-negative 32-bit number, and that also ends in the outer catch.
                    uint min = System.Convert.ToUInt32(mediaRes.DiscStopTimeMin);
                    if (stopTime < min)
                    {
                        // Sense Dataが取れないバグが存在し、NgDialog内に出力するのは情報が足りないと考えるので、
                        // NgDialogにはSpecNgMessageも出力するように変更。
                        string specMessage = "DiscStopTime lower limit error. " + strLog + ", Spec: Min " + mediaRes.DiscStopTimeMin + "ms";
                        JigLogManager.Instance.SetErrorAsync(specMessage);

                        try
                        {
                            // Throwing and catching at once gives the ArgumentException a stack
                            // trace before it becomes the inner exception of the SpecNg
                            // JigCustomException that carries the dialog text.
                            throw new ArgumentException(specMessage);
                        }
                        catch (Exception literalException)
                        {
                            var innerException = new JigCustomException(literalException, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                            innerException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                            var (specJudgePrefix, specJudgeMessage) = JigNgDialogMsgMaker.Common.SpecJudge(
                                "DiscStopTime",
                                stopTime.ToString() + "ms",
                                "Min " + mediaRes.DiscStopTimeMin.ToString() + "ms"
                            );
                            // The judgement text pairs the measured value with the violated limit
                            // for the NG dialog.
                            innerException.AddNgDialogIndividualMessage(specJudgePrefix, specJudgeMessage, true);
                            throw innerException;
                        }
                    }
                }

                if (!string.IsNullOrEmpty(mediaRes.DiscStopTimeMax))
                {
                    // Example: Max "500" with a measured 520 ms fails, while exactly 500 ms passes
                    // because the test is strictly greater than.
                    uint max = System.Convert.ToUInt32(mediaRes.DiscStopTimeMax);
                    if (stopTime > max)
                    {
                        // Sense Dataが取れないバグが存在し、NgDialog内に出力するのは情報が足りないと考えるので、
                        // NgDialogにはSpecNgMessageも出力するように変更。
                        string specMessage = "DiscStopTime upper limit error. " + strLog + ", Spec Max " + mediaRes.DiscStopTimeMax + "ms";
                        JigLogManager.Instance.SetErrorAsync(specMessage);

                        try
                        {
                            throw new ArgumentException(specMessage);
                        }
                        catch (Exception literalException)
                        {
                            var innerException = new JigCustomException(literalException, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                            innerException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                            var (specJudgePrefix, specJudgeMessage) = JigNgDialogMsgMaker.Common.SpecJudge(
                                "DiscStopTime",
                                stopTime.ToString() + "ms",
                                "Max " + mediaRes.DiscStopTimeMax.ToString() + "ms"
                            );
                            innerException.AddNgDialogIndividualMessage(specJudgePrefix, specJudgeMessage, true);
                            throw innerException;
                        }
                    }
                }

                // Reached only when neither limit was violated; a null limit is logged as a dash.
                JigLogManager.Instance.SetInfoAsync("DiscStopTime pass. " + strLog + ", Spec: Min " + (mediaRes.DiscStopTimeMin ?? "-") + "ms Max " + (mediaRes.DiscStopTimeMax ?? "-") + "ms");
            }
            catch (Exception literalException)
            {
                // The SpecNg exception raised above is also caught here, so retry state is updated
                // and the exception leaves wrapped once more in a new JigCustomException.
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(literalException);
            }
            finally
            {
                // Runs on success and failure alike, so the data log gets a row for this step
                // either way.
                this.StoreDataLog(reqData, resData);
            }
            return;
        }

        /// <summary>
        /// Each key names one row of dataLogDic; only the stop time is recorded.
        /// </summary>
        private enum DataLogKey
        {
            StopTime
        }

        private void StoreDataLog(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseData> resData)
        {
            var sp = new DriveFtDataLog.StoreProcess();

            foreach (var dataEntry in this.dataLogDic)
            {
                // The key name joins the class name, the first response key and the row label, so
                // resData must hold at least one entry or First throws from inside the finally
                // block.
                sp.KeyName = this.GetType().Name + " " + resData.Keys.First() + " " + dataEntry.Value[0];
                sp.KeyType = dataEntry.Value[1];
                sp.Value = dataEntry.Value[2];
                DriveFtDataLog.Instance.Store(sp);
            }
        }

        //--------------------
        // Privates
        //--------------------
        private readonly Dictionary<string, Tuple<RequestData, ResponseDiscStop>> mediaDicNDrive;
        private readonly Dictionary<string, Tuple<RequestData, ResponseDiscStop>> mediaDicNDriveTestkit;
        private readonly Dictionary<string, Tuple<RequestData, ResponseDiscStop>> mediaDicTDrive;
        /// <summary>
        /// Each row is label, unit and value, in that order. StoreDataLog reads the three slots by
        /// index, and the value starts as a dash.
        /// </summary>
        private Dictionary<DataLogKey, string[]> dataLogDic = new Dictionary<DataLogKey, string[]>()
        {
            { DataLogKey.StopTime, new string[3] { "DiscStop StopTime", "[msec]", "-" }
        }
        };
    }
}
