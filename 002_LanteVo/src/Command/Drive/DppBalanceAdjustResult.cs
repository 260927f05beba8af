/*
 * Reads the DPP balance adjust results of four layers from the drive with one ATAPI command and
 * checks each layer's value against optional minimum and maximum limits from JSON definitions.
 * Setup must run first to fill mediaDic, which is keyed by media name with a layer suffix. Each Ln
 * entry point fetches all four values, then judges and logs layers L0 through Ln in turn, so a
 * higher layer call repeats the checks for the lower ones. Values are kept in dataLogDic and
 * written to the data log for the same layer range, whether or not the checks pass.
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
using LanteVo.Command.Diag.Interface;

namespace LanteVo.Command.Drive
{
    /// <summary>
    /// DppBalanceAdjustResultクラス。
    /// </summary>
    internal class DppBalanceAdjustResult : DriveBase
    {
        //--------------------
        // Public Methods
        //--------------------
        /// <summary>
        /// DppBalanceAdjustResultクラスのコンストラクタ。
        /// </summary>
        /// <param name="diagCommand">Diagコマンド</param>
        public DppBalanceAdjustResult(DiagCommand diagCommand)
            : base(diagCommand)
        {
        }

        /// <summary>
        /// セットアップを行います。
        /// </summary>
        /// <param name="reqData">JSON定義のレクエストデータ</param>
        /// <param name="resData">JSON定義のレスポンスデータ</param>
        public async Task Setup(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseDppBalance> resData)
        {
            // Awaiting a zero delay completes at once, so the rest of Setup runs synchronously.
            await Task.Delay(0);
            try
            {
                // A new dictionary replaces any previous setup. Until Setup has run, mediaDic is
                // null and DppBalanceResult fails on it.
                this.mediaDic = new Dictionary<string, ResponseDppBalance>();

                // Keys are kept only when present in both inputs. DppBalanceResult looks entries
                // up as the media name plus "_L" plus the layer number, so only keys of that form
                // are ever judged; for media name M and layer 2 the key is "M_L2".
                foreach (KeyValuePair<string, RequestData> reqEntry in reqData)
                {
                    // JSONに記載されている結果のみ追加
                    if (resData.ContainsKey(reqEntry.Key))
                    {
                        var resEntry = resData[reqEntry.Key];
                        this.mediaDic.Add(reqEntry.Key, resEntry);
                    }
                }
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Layer0リクエスト処理とレスポンス処理を行います。
        /// </summary>
        /// <param name="reqData">JSON定義のレクエストデータ格納用のDictionary</param>
        /// <param name="resData">JSON定義のレスポンスデータ格納用のDictionary</param>
        public async Task L0RequestAndResponse(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseDppBalance> resData)
        {
            try
            {
                // Only the first request key names the media. An empty reqData throws here and
                // again in the finally block.
                string mediaName = reqData.First().Key;

                // Layer L0 limits judging and logging to L0 alone.
                await this.DppBalanceResult(mediaName, LayerType.DppBalanceL0);
            }
            catch (Exception e)
            {
                // Any failure, including the SpecNg exception from the judge, updates retry state
                // and leaves wrapped in a new JigCustomException.
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(e);
            }
            finally
            {
                // Stores only the L0 row, on success or failure.
                this.StoreDataLog(reqData.First().Key, LayerType.DppBalanceL0);
            }
        }

        /// <summary>
        /// Layer1リクエスト処理とレスポンス処理を行います。
        /// </summary>
        /// <param name="reqData">JSON定義のレクエストデータ格納用のDictionary</param>
        /// <param name="resData">JSON定義のレスポンスデータ格納用のDictionary</param>
        public async Task L1RequestAndResponse(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseData> resData)
        {
            try
            {
                string mediaName = reqData.First().Key;

                // Judges L0 and then L1; the first out-of-range layer stops the rest.
                await this.DppBalanceResult(mediaName, LayerType.DppBalanceL1);
            }
            catch (Exception e)
            {
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(e);
            }
            finally
            {
                // Stores the L0 and L1 rows.
                this.StoreDataLog(reqData.First().Key, LayerType.DppBalanceL1);
            }
        }

        /// <summary>
        /// Layer2リクエスト処理とレスポンス処理を行います。
        /// </summary>
        /// <param name="reqData">JSON定義のレクエストデータ格納用のDictionary</param>
        /// <param name="resData">JSON定義のレスポンスデータ格納用のDictionary</param>
        public async Task L2RequestAndResponse(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseData> resData)
        {
            try
            {
                string mediaName = reqData.First().Key;

                // Judges L0 through L2 in order.
                await this.DppBalanceResult(mediaName, LayerType.DppBalanceL2);
            }
            catch (Exception e)
            {
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(e);
            }
            finally
            {
                // Stores rows L0 through L2.
                this.StoreDataLog(reqData.First().Key, LayerType.DppBalanceL2);
            }
        }

        /// <summary>
        /// Layer3リクエスト処理とレスポンス処理を行います。
        /// </summary>
        /// <param name="reqData">JSON定義のレクエストデータ格納用のDictionary</param>
        /// <param name="resData">JSON定義のレスポンスデータ格納用のDictionary</param>
        public async Task L3RequestAndResponse(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseData> resData)
        {
            try
            {
                string mediaName = reqData.First().Key;

                // Judges all four layers in order.
                await this.DppBalanceResult(mediaName, LayerType.DppBalanceL3);
            }
            catch (Exception e)
            {
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(e);
            }
            finally
            {
                // Stores all four rows.
                this.StoreDataLog(reqData.First().Key, LayerType.DppBalanceL3);
            }
        }

        //--------------------
        // Privates
        //--------------------
        /// <summary>
        /// DPP BalanceのAdjust結果の取得とログ出力を行います。
        /// </summary>
        /// <param name="mediaName">メディア名</param>
        /// <param name="layer">対象レイヤータイプ</param>
        private async Task DppBalanceResult(string mediaName, LayerType layer)
        {
            try
            {
                // All four layer values come back in one call, whatever layer was asked for; only
                // the loop bound below limits the work.
                ushort[] resDataArray = await this.GetDppBalance();

                // The enum values 0 to 3 serve both as loop counter and as index into the result
                // array, so the enum order must match the array order built in GetDppBalance.
                for (LayerType i = LayerType.DppBalanceL0; i <= layer; i++)
                {
                    // The value is saved before judging, so a layer that fails its limit still has
                    // its result stored by StoreDataLog.
                    this.dataLogDic[i][2] = resDataArray[(int)i].ToString();
                    JigLogManager.Instance.SetInfoAsync(string.Format("{0} : {1}", this.dataLogDic[i][0], resDataArray[(int)i]));

                    // Example: media name M and layer index 1 give the lookup key "M_L1".
                    var mediaName_dppLayer = mediaName + "_L" + ((int)i).ToString();
                    if (this.mediaDic.ContainsKey(mediaName_dppLayer))
                    {
                        // A layer with no spec entry, or with both limits empty, is only logged
                        // and not judged.
                        if (!string.IsNullOrEmpty(this.mediaDic[mediaName_dppLayer].DppBalanceMin) || !string.IsNullOrEmpty(this.mediaDic[mediaName_dppLayer].DppBalanceMax))
                        {
                            var res = this.mediaDic[mediaName_dppLayer];
                            var result = resDataArray[(int)i];
                            var prefix = mediaName + " " + this.dataLogDic[i][0];

                            if (!string.IsNullOrEmpty(res.DppBalanceMin))
                            {
                                // Convert.ToUInt16 parses the limit; text that is not a number in
                                // 0 to 65535 throws, and the generic catch below wraps it.
                                // Example: Min "200" with result 150 fails, while 200 passes.
                                if (result < System.Convert.ToUInt16(res.DppBalanceMin))
                                {
                                    JigLogManager.Instance.SetErrorAsync(string.Format("{0} Min Judge Error. Result : [{1}] / Spec : [{2}]", prefix, result, res.DppBalanceMin));
                                    try
                                    {
                                        // The throw and immediate catch give the FormatException a
                                        // stack trace before it becomes the inner exception of the
                                        // SpecNg JigCustomException.
                                        throw new FormatException(string.Format("{0} Min Judge Error. Result : [{1}] / Spec : [{2}]", prefix, result, res.DppBalanceMin));
                                    }
                                    catch (Exception literalException)
                                    {
                                        var innerException = new JigCustomException(literalException, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                                        innerException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                                        var (specJudgePrefix, specJudgeMessage) = JigNgDialogMsgMaker.Common.SpecJudge(
                                            prefix,
                                            result.ToString(),
                                            res.DppBalanceMin
                                        );
                                        innerException.AddNgDialogIndividualMessage(specJudgePrefix, specJudgeMessage, true);
                                        throw innerException;
                                    }
                                }

                                JigLogManager.Instance.SetInfoAsync(string.Format("{0} Min judge OK. Result : {1}  / SPEC : [{2}]", prefix, result, res.DppBalanceMin));
                            }

                            if (!string.IsNullOrEmpty(res.DppBalanceMax))
                            {
                                // Example: Max "800" with result 801 fails, while 800 passes.
                                if (result > System.Convert.ToUInt16(res.DppBalanceMax))
                                {
                                    JigLogManager.Instance.SetErrorAsync(string.Format("{0} Max Judge Error. Result : [{1}] / Spec : [{2}]", prefix, result, res.DppBalanceMax));
                                    try
                                    {
                                        throw new FormatException(string.Format("{0} Max Judge Error. Result : [{1}] / Spec : [{2}]", prefix, result, res.DppBalanceMax));
                                    }
                                    catch (Exception literalException)
                                    {
                                        var innerException = new JigCustomException(literalException, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                                        innerException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                                        var (specJudgePrefix, specJudgeMessage) = JigNgDialogMsgMaker.Common.SpecJudge(
                                            prefix,
                                            result.ToString(),
                                            res.DppBalanceMax
                                        );
                                        innerException.AddNgDialogIndividualMessage(specJudgePrefix, specJudgeMessage, true);
                                        throw innerException;
                                    }
                                }

                                JigLogManager.Instance.SetInfoAsync(string.Format("{0} Max judge OK. Result : {1}  / SPEC : [{2}]", prefix, result, res.DppBalanceMax));
                            }
                        }
                    }
                }
            }
            catch (JigCustomException)
            {
                // Rethrowing as is keeps the SpecNg type and dialog text; only other exceptions
                // get wrapped below.
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// PP BalanceのAdjust結果の取得を行います。
        /// </summary>
        /// <returns>Layer0～3からなるushortの配列</returns>
        private async Task<ushort[]> GetDppBalance()
        {
            try
            {
                // The command object builds the request CDB, which is converted to a diagnostic
                // request and sent over the ATAPI transport; the same object then parses the
                // returned transfer data.
                GetDppBalance dppBalance = new GetDppBalance();
                GetDppBalance.RequestData reqCdbData = dppBalance.GetRequestCdbData();
                var reqDiagData = this.CdbRequestToDiagRequest(reqCdbData);
                var resDiagData = await this.DiagIf.TransportDriveAtapiCommand(reqDiagData);
                var resCdbData = dppBalance.ExtractResponseCdbData(resDiagData.TransferData);
                // Each layer value is two bytes with the first as the high byte. Example:
                // ResultData 0x01, 0x2C gives 0x012C, which is 300.
                ushort[] results = { 
                    (ushort)(resCdbData.L0.ResultData[0] << 8 | resCdbData.L0.ResultData[1]), 
                    (ushort)(resCdbData.L1.ResultData[0] << 8 | resCdbData.L1.ResultData[1]), 
                    (ushort)(resCdbData.L2.ResultData[0] << 8 | resCdbData.L2.ResultData[1]), 
                    (ushort)(resCdbData.L3.ResultData[0] << 8 | resCdbData.L3.ResultData[1]) 
                };
                
                return results;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Parsing or transport errors other than JigCustomException are wrapped here, so
                // callers see a single exception type.
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// LayerのAdjust結果を記録します。
        /// </summary>
        /// <param name="mediaName">タイプ名</param>
        /// <param name="dataMax">データ最大数</param>
        private void StoreDataLog(string mediaName, LayerType dataMax)
        {
            var sp = new DriveFtDataLog.StoreProcess();

            foreach (var dataEntry in this.dataLogDic)
            {
                // The first row whose key exceeds dataMax ends the method. With rows enumerated
                // from L0 upward, dataMax L1 stores L0 and L1.
                if (dataEntry.Key > dataMax)
                {
                    return;
                }

                // The key name is the media name followed by the row label.
                sp.KeyName = mediaName + " " + dataEntry.Value[0];
                sp.KeyType = dataEntry.Value[1];
                // The stored value is whatever slot 2 holds: this call's result, a previous call's
                // result, or the initial dash.
                sp.Value = dataEntry.Value[2];
                DriveFtDataLog.Instance.Store(sp);
            }
        }

        private Dictionary<string, ResponseDppBalance> mediaDic;

        /// <summary>
        /// Order and numeric values 0 to 3 matter: they index the result array, form the "_L" key
        /// suffix and bound the loops.
        /// </summary>
        private enum LayerType
        {
            DppBalanceL0,
            DppBalanceL1,
            DppBalanceL2,
            DppBalanceL3,
        }

        /// <summary>
        /// Each row is label, unit and value; the value starts as a dash until a result is written.
        /// </summary>
        private Dictionary<LayerType, string[]> dataLogDic = new Dictionary<LayerType, string[]>()
        {
            { LayerType.DppBalanceL0, new string[3] { "DPP Balance L0", "[dec]", "-" }},
            { LayerType.DppBalanceL1, new string[3] { "DPP Balance L1", "[dec]", "-" }},
            { LayerType.DppBalanceL2, new string[3] { "DPP Balance L2", "[dec]", "-" }},
            { LayerType.DppBalanceL3, new string[3] { "DPP Balance L3", "[dec]", "-" }},
        };
    }
}
