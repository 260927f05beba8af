/*
 * Reads the drive's stored FB/SA calibration results with one GET SPECIFIC VARIABLE CDB and writes
 * them to the data log. After the result bytes match ResultOk, it decodes fine and rough FB and SA
 * values for layers L0, L1 and L2 into dataLogDic, logging each pair. The finally block writes
 * every dataLogDic row to DriveFtDataLog, so after a failure the rows keep "-" or values from an
 * earlier call on the same instance.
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
    class FbsaCalResult : DriveBase
    {
        public FbsaCalResult(DiagCommand diagCommand) : base(diagCommand)
        {
        }

        /// <summary>
        /// Keys for dataLogDic; each of the three layers has a fine and a rough FB/SA pair, twelve
        /// rows in all.
        /// </summary>
        enum DataLogKey
        {
            FbL0,
            SaL0,
            FbL1,
            SaL1,
            FbL2,
            SaL2,
            RoughFbL0,
            RoughSaL0,
            RoughFbL1,
            RoughSaL1,
            RoughFbL2,
            RoughSaL2,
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
                        {DataLogKey.FbL0,      new string[]{ "L0 FB",                  "[dec]",     "-"}},
                        {DataLogKey.SaL0,      new string[]{ "L0 SA",                  "[dec]",     "-"}},
                        {DataLogKey.FbL1,      new string[]{ "L1 FB",                  "[dec]",     "-"}},
                        {DataLogKey.SaL1,      new string[]{ "L1 SA",                  "[dec]",     "-"}},
                        {DataLogKey.FbL2,      new string[]{ "L2 FB",                  "[dec]",     "-"}},
                        {DataLogKey.SaL2,      new string[]{ "L2 SA",                  "[dec]",     "-"}},
                        {DataLogKey.RoughFbL0, new string[]{ "L0 Rough FB",            "[dec]",     "-"}},
                        {DataLogKey.RoughSaL0, new string[]{ "L0 Rough SA",            "[dec]",     "-"}},
                        {DataLogKey.RoughFbL1, new string[]{ "L1 Rough FB",            "[dec]",     "-"}},
                        {DataLogKey.RoughSaL1, new string[]{ "L1 Rough SA",            "[dec]",     "-"}},
                        {DataLogKey.RoughFbL2, new string[]{ "L2 Rough FB",            "[dec]",     "-"}},
                        {DataLogKey.RoughSaL2, new string[]{ "L2 Rough SA",            "[dec]",     "-"}},

                    };



        /// <summary>
        /// reqData is not read. resData must hold at least one key, since its first key is part of
        /// every log row name, and an empty resData throws inside the finally block.
        /// </summary>
        public async Task RequestAndResponse(Dictionary<string, JigJsonDrive.RequestData> reqData, Dictionary<string, JigJsonDrive.ResponseData> resData)
        {
            string className = GetType().Name;
            string funcName = nameof(RequestAndResponse);

            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");


            try
            {

                JigLogManager.Instance.SetInfoAsync("Get FBSACal Result.");

                var getSpecificVariable = new GetSpecificVariable();

                // Only VariableType is set here; turning it into CDB bytes is left to
                // GetRequestCdbData.
                var requestData = new GetSpecificVariable.RequestData
                {
                    VariableType = GetSpecificVariable.RequestData.VariableTypeT.FbsaCalResult
                };

                requestData = getSpecificVariable.GetRequestCdbData(requestData);




                var diagRequestData = CdbRequestToDiagRequest(requestData);
                var diagResponseData = await DiagIf.TransportDriveAtapiCommand(diagRequestData);
                var responseData = getSpecificVariable.ExtractResponseCdbData(diagResponseData.TransferData);

                // A result other than ResultOk stops the run before any value is decoded, so on a
                // first call all twelve rows are logged as "-".
                if (!responseData.ResultData.ResultData.SequenceEqual(ResultOk))
                {
                    try
                    {
                        string msg = "GET SPECIFIC VARIABLE FBSACal Result Operation Error. Operation result : "
                                + responseData.ResultData.ResultData.ToByteString();
                        JigLogManager.Instance.SetErrorAsync(msg);
                        throw new FormatException(msg);

                    }
                    catch (Exception ex)
                    {
                        // The FormatException exists only to be wrapped here with CDB command
                        // details; the outer catch then wraps this JigCustomException again after
                        // updating retries.
                        var jigex = new JigCustomException(ex, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                        jigex.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                        jigex.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                        var (errorMessage, resultCode) = JigNgDialogMsgMaker.Drive.CdbCommandResult(responseData.ResultData.ResultData);
                        jigex.AddNgDialogIndividualMessage(errorMessage, resultCode, true);
                        throw jigex;
                    }
                }

                string retVal;

                #region L0
                // FB is the first byte read as signed, so 0xFB gives -5; SA is two bytes joined
                // high byte first as unsigned, so 0x02 0x00 gives 512, within 0 to 65535.
                retVal = ((sbyte)responseData.ResultFbAdjustL0.ResultData.First()).ToString();
                string fboffset_l0 = retVal;

                retVal = (((responseData.ResultSaAdjustL0.ResultData[0]) << 8) | (responseData.ResultSaAdjustL0.ResultData[1])).ToString();
                string saOffset_l0 = retVal;

                // Stored per layer as soon as it is decoded, so if decoding a later field throws,
                // the earlier layers are still logged.
                dataLogDic[DataLogKey.FbL0][2] = fboffset_l0;
                dataLogDic[DataLogKey.SaL0][2] = saOffset_l0;

                JigLogManager.Instance.SetInfoAsync("L0 FB: " + fboffset_l0);
                JigLogManager.Instance.SetInfoAsync("L0 SA: " + saOffset_l0);
                #endregion

                #region L1

                retVal = ((sbyte)responseData.ResultFbAdjustL1.ResultData.First()).ToString();
                string fboffset_l1 = retVal;

                retVal = (((responseData.ResultSaAdjustL1.ResultData[0]) << 8) | (responseData.ResultSaAdjustL1.ResultData[1])).ToString();
                string saOffset_l1 = retVal;

                dataLogDic[DataLogKey.FbL1][2] = fboffset_l1;
                dataLogDic[DataLogKey.SaL1][2] = saOffset_l1;

                JigLogManager.Instance.SetInfoAsync("L1 FB: " + fboffset_l1);
                JigLogManager.Instance.SetInfoAsync("L1 SA: " + saOffset_l1);
                #endregion

                #region L2

                retVal = ((sbyte)responseData.ResultFbAdjustL2.ResultData.First()).ToString();
                string fboffset_l2 = retVal;

                retVal = (((responseData.ResultSaAdjustL2.ResultData[0]) << 8) | (responseData.ResultSaAdjustL2.ResultData[1])).ToString();
                string saOffset_l2 = retVal;

                dataLogDic[DataLogKey.FbL2][2] = fboffset_l2;
                dataLogDic[DataLogKey.SaL2][2] = saOffset_l2;

                JigLogManager.Instance.SetInfoAsync("L2 FB: " + fboffset_l2);
                JigLogManager.Instance.SetInfoAsync("L2 SA: " + saOffset_l2);
                #endregion


                #region L0 Rough

                // The rough results are decoded the same way as the fine ones, from separate
                // response fields.
                retVal = ((sbyte)responseData.ResultFbRoughAdjustL0.ResultData.First()).ToString();
                string roughFb_l0 = retVal;

                retVal = (((responseData.ResultSaRoughAdjustL0.ResultData[0]) << 8) | (responseData.ResultSaRoughAdjustL0.ResultData[1])).ToString();
                string roughSa_l0 = retVal;

                dataLogDic[DataLogKey.RoughFbL0][2] = roughFb_l0;
                dataLogDic[DataLogKey.RoughSaL0][2] = roughSa_l0;

                JigLogManager.Instance.SetInfoAsync("L0 Rough FB: " + roughFb_l0);
                JigLogManager.Instance.SetInfoAsync("L0 Rough SA: " + roughSa_l0);
                #endregion

                #region L1 Rough

                retVal = ((sbyte)responseData.ResultFbRoughAdjustL1.ResultData.First()).ToString();
                string roughFb_l1 = retVal;

                retVal = (((responseData.ResultSaRoughAdjustL1.ResultData[0]) << 8) | (responseData.ResultSaRoughAdjustL1.ResultData[1])).ToString();
                string roughSa_l1 = retVal;

                dataLogDic[DataLogKey.RoughFbL1][2] = roughFb_l1;
                dataLogDic[DataLogKey.RoughSaL1][2] = roughSa_l1;

                JigLogManager.Instance.SetInfoAsync("L1 Rough FB: " + roughFb_l1);
                JigLogManager.Instance.SetInfoAsync("L1 Rough SA: " + roughSa_l1);
                #endregion

                #region L2 Rough

                retVal = ((sbyte)responseData.ResultFbRoughAdjustL2.ResultData.First()).ToString();
                string roughFb_l2 = retVal;

                retVal = (((responseData.ResultSaRoughAdjustL2.ResultData[0]) << 8) | (responseData.ResultSaRoughAdjustL2.ResultData[1])).ToString();
                string roughSa_l2 = retVal;

                dataLogDic[DataLogKey.RoughFbL2][2] = roughFb_l2;
                dataLogDic[DataLogKey.RoughSaL2][2] = roughSa_l2;

                JigLogManager.Instance.SetInfoAsync("L2 Rough FB: " + roughFb_l2);
                JigLogManager.Instance.SetInfoAsync("L2 Rough SA: " + roughSa_l2);
                #endregion

                return;
            }
            catch (Exception ex)
            {
                // Runs for any failure, including the result-code exception, before the exception
                // is wrapped in a new JigCustomException.
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(ex);
            }
            finally
            {
                #region コマンド毎のログ保存
                // Writes all twelve rows even after a failure; a row not reached in this call
                // keeps its value from an earlier call, because dataLogDic is an instance field
                // that is never reset.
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
    }
}
