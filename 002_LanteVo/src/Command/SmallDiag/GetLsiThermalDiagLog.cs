/*
 * Fetches the LSI thermal diagnostic log in one request/response exchange and judges it against
 * per-column limits. JudgeResponseData deserializes the response, checks its status and saves the
 * log text under the reported file name. It then reads the log as comma-separated lines with a
 * header first. For each LogJudge key it finds the column, gathers the lowest and highest value
 * over all data rows in LsiThermalDiagJudgeData, and compares them with the optional MinSpec and
 * MaxSpec. A missing column or an out-of-range value ends in a spec-NG JigCustomException that
 * carries dialog messages, and other failures are wrapped as parse errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using LanteVo.Common;
using static LanteVo.Common.JigJsonSmallDiag;
using LanteVo.Common.Log;

namespace LanteVo.Command.SmallDiag
{
    /// <summary>
    /// [C]Get LSI Thermal Diag Log
    /// </summary>
    internal class GetLsiThermalDiagLog : SmallDiagBase
    {
        /// <summary>
        /// [C]Get LSI Thermal Diag Log
        /// </summary>
        /// <param name="smallDiagCommand"></param>
        public GetLsiThermalDiagLog(SmallDiagCommand smallDiagCommand)
            : base(smallDiagCommand)
        {
        }

        /// <summary>
        /// 要求電文作成処理を返却します
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet
        {
            get
            {
                return CreateRequestData;
            }
        }

        /// <summary>
        /// 電文判定処理を返却します
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get
            {
                return JudgeResponseData;
            }
        }

        /// <summary>
        /// 要求電文を作成します
        /// </summary>
        /// <param name="requestData"></param>
        /// <returns></returns>
        private byte[] CreateRequestData(RequestData requestData)
        {
            // The command name sent is the runtime type name; CommandVersion must convert to an
            // unsigned 32-bit value.
            string cmdName = this.GetType().Name;

            var requestMessagePackData = new RequestMsgPackCmdBlock()
            {
                Command = cmdName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
            };

            // MessagePackにシリアライズ.
            return MessagePack.MessagePackSerializer.Serialize<RequestMessagePackData<RequestMsgPackCmdBlock>>(CreateMessagePack(requestMessagePackData), MessagePack.Resolvers.ContractlessStandardResolverAllowPrivate.Instance);
        }

        /// <summary>
        /// 電文受信判定を行います
        /// </summary>
        /// <param name="msgPack"></param>
        /// <param name="responseData"></param>
        private void JudgeResponseData(byte[] msgPack, ResponseData responseData)
        {
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                // Maps each judged column name to its header index, its limits and its gathered
                // range. A duplicate key in LogJudge makes Add throw, and the generic catch
                // reports that as a parse failure.
                var spec = new Dictionary<string, LsiThermalDiagJudgeData>();

                // MessagePackからコマンド部をデシリアライズ.
                resultMsgPack = MessagePack.MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);
                // A status failure here stops processing before the log is saved.
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);

                JigLogManager.Instance.SetInfoAsync("Get LSIThermalDiagLogFilename:" + resultMsgPack.CommandBlock.Parameter.LsiThermalDiagLogFilename);
                JigLogManager.Instance.SetDebugAsync("Get LSIThermalDiagLog:" + resultMsgPack.CommandBlock.Parameter.LsiThermalDiagLog);

                // Fully qualified because this class shares its name with the log writer. The log
                // is saved before any spec check, so it is kept even when judgement fails.
                // Splitting on CRLF below drops empty lines, and a log with no non-empty line
                // makes the header read throw, which the generic catch handles.
                LanteVo.Common.Log.GetLsiThermalDiagLog.Instance.Save(resultMsgPack.CommandBlock.Parameter.LsiThermalDiagLogFilename, resultMsgPack.CommandBlock.Parameter.LsiThermalDiagLog);

                // 分割文字（改行）で分割する。
                string[] tokenArray = { "\r\n" };
                // 改行で分割された要素を配列に格納する。
                string[] result_localtxts = resultMsgPack.CommandBlock.Parameter.LsiThermalDiagLog.Split(tokenArray, StringSplitOptions.RemoveEmptyEntries);

                // 分割文字（カンマ）で分割して、ヘッダー情報を取得する。
                string[] arrayBefore = result_localtxts[0].Split(',');

                // LSI Thermal Diag結果から取得する項目を生成する。
                foreach (var tempData in responseData.LogJudge)
                {
                    // ヘッダー情報に判定対象の項目がない場合は、判定失敗とする。
                    int headerIndex = Array.IndexOf(arrayBefore, tempData.Key);
                    // Example: the header Time,LSI0,LSI1 gives LSI0 the index 1. A key that is
                    // missing from the header yields -1 and fails the whole judgement before any
                    // data row is read.
                    if (headerIndex < 0)
                    {
                        JigLogManager.Instance.SetErrorAsync(tempData.Key + " is not found.");

                        try
                        {
                            // Throwing and catching at once gives the FormatException a stack
                            // trace before it becomes the inner exception of the spec-NG error.
                            throw new FormatException(tempData.Key + " is not found.");
                        }
                        catch (Exception ex)
                        {
                            var notFoundEx = new JigCustomException(ex, JigCustomException.CommandType.SmallDiag, JigCustomException.NgTypeIndex.SpecNg);
                            notFoundEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(GetLsiThermalDiagLog)));
                            var (notFoundSpec, notFoundActual) = JigNgDialogMsgMaker.Common.SpecJudge(tempData.Key, "not found", string.Empty);
                            notFoundEx.AddNgDialogIndividualMessage(notFoundSpec, notFoundActual, true);
                            // The JigCustomException handler below logs any error code and
                            // rethrows this unchanged.
                            throw notFoundEx;
                        }
                    }

                    // Min and Max start null so the first data row sets them directly.
                    var data = new LsiThermalDiagJudgeData
                    {
                        Index = headerIndex,
                        MinSpec = tempData.Min,
                        MaxSpec = tempData.Max,
                        Min = null,
                        Max = null,
                    };

                    spec.Add(tempData.Key, data);
                }

                // ヘッダー情報を飛ばして、データ部に対して検索を行う。
                int index = 0;
                foreach (string text in result_localtxts)
                {
                    // Row 0 is the header; only the rows after it are scanned.
                    if (index == 0)
                    {
                        index++;
                        continue;
                    }

                    // A row with fewer fields than a judged index, or a field that double.Parse
                    // cannot read under the current culture, throws and is reported as a parse
                    // failure.
                    string[] tempArray = text.Split(',');
                    foreach (var tempSpec in spec)
                    {
                        // Updating through tempSpec.Value works because LsiThermalDiagJudgeData is
                        // a class, so the dictionary holds references. Example: LSI0 values 45.5
                        // then 47 give Min 45.5 and Max 47.
                        if (tempSpec.Value.Min == null)
                        {
                            tempSpec.Value.Min = double.Parse(tempArray[tempSpec.Value.Index]);
                        }
                        else if (double.Parse(tempArray[tempSpec.Value.Index]) < tempSpec.Value.Min)
                        {
                            tempSpec.Value.Min = double.Parse(tempArray[tempSpec.Value.Index]);
                        }
                        if (tempSpec.Value.Max == null)
                        {
                            tempSpec.Value.Max = double.Parse(tempArray[tempSpec.Value.Index]);
                        }
                        else if (double.Parse(tempArray[tempSpec.Value.Index]) > tempSpec.Value.Max)
                        {
                            tempSpec.Value.Max = double.Parse(tempArray[tempSpec.Value.Index]);
                        }
                    }
                }

                // Collects the log text of every violated limit for the final exception message.
                string ngDetail = string.Empty;

                bool isNg = false;
                List<(string, string)> ngDialogDetailList2Line = new List<(string, string)>();
                foreach (var spec1 in spec)
                {
                    bool isNg1 = false;
                    // A null MinSpec skips the lower check. If no data row was read, Min is null,
                    // the lifted comparison below is false, and the column passes.
                    if (spec1.Value.MinSpec != null)
                    {
                        var judgeDetail = spec1.Key + " Min data:" + spec1.Value.Min + " / Min spec:" + spec1.Value.MinSpec;
                        JigLogManager.Instance.SetInfoAsync(judgeDetail);

                        if (spec1.Value.Min < spec1.Value.MinSpec)
                        {
                            ngDetail += judgeDetail + ". ";
                            isNg1 = true;
                            ngDialogDetailList2Line.Add(JigNgDialogMsgMaker.Common.SpecJudge(spec1.Key, spec1.Value.Min.ToString(), "Min " + spec1.Value.MinSpec.Value.ToString()));
                        }
                    }
                    if (spec1.Value.MaxSpec != null)
                    {
                        var judgeDetail = spec1.Key + " Max data:" + spec1.Value.Max + " / Max spec:" + spec1.Value.MaxSpec;
                        JigLogManager.Instance.SetInfoAsync(judgeDetail);

                        // Example: Max 47 against MaxSpec 46 is NG, which adds LSI0 Max data:47 /
                        // Max spec:46 to ngDetail.
                        if (spec1.Value.Max > spec1.Value.MaxSpec)
                        {
                            ngDetail += judgeDetail + ". ";
                            isNg1 = true;
                            ngDialogDetailList2Line.Add(JigNgDialogMsgMaker.Common.SpecJudge(spec1.Key, spec1.Value.Max.ToString(), "Max " + spec1.Value.MaxSpec.Value.ToString()));
                        }
                    }

                    // Each column is logged once, as OK or NG, after both of its limits are
                    // checked. All columns are checked before any exception is thrown.
                    if (isNg1)
                    {
                        isNg = true;
                        JigLogManager.Instance.SetErrorAsync(spec1.Key + " Spec check NG.");
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync(spec1.Key + " Spec check OK.");
                    }
                }

                if (isNg)
                {
                    try
                    {
                        // Thrown and caught at once so the spec-NG exception wraps a thrown
                        // ArgumentException that holds every NG detail.
                        throw new ArgumentException("LSI Thermal Diag spec check NG. " + ngDetail);
                    }
                    catch (Exception ex)
                    {
                        var customEx = new JigCustomException(ex, JigCustomException.CommandType.SmallDiag, JigCustomException.NgTypeIndex.SpecNg);
                        customEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(GetLsiThermalDiagLog)));

                        // Adds one dialog line per violated limit, so a column out of range on
                        // both sides adds two lines.
                        foreach (var (sspec, sactual) in ngDialogDetailList2Line)
                        {
                            customEx.AddNgDialogIndividualMessage(sspec, sactual, true);
                        }

                        throw customEx;
                    }
                }
            }
            catch (JigCustomException)
            {
                this.ErrorCodeOutput(resultMsgPack);
                // Spec-NG and status failures keep their type and details; only the error code is
                // logged first.
                throw;
            }
            catch (Exception ex)
            {
                this.ErrorCodeOutput(resultMsgPack);
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                // Any other exception, such as an index or number format failure, is logged and
                // becomes a plain JigCustomException.
                throw new JigCustomException(ex);
            }

        }

        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            // Both strings stay empty unless an error code exists, and SetErrorPrintDetail is
            // called either way. Example: code 0x1F sets errorCode to 0x0000001f, while the log
            // line reads SmallDiag Error Code:0000001f with no prefix.
            string errorCode = string.Empty;
            string errorDetail = string.Empty;
            if (resultMsgPack.CommandBlock?.ErrorCode.HasValue == true)
            {
                errorCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync("SmallDiag Error Code:" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }

            JigExtensions.SetErrorPrintDetail(errorCode, errorDetail);
        }

        /// <summary>
        /// 判定データを生成するクラス
        /// </summary>
        public class LsiThermalDiagJudgeData
        {
            /// <summary>
            /// Column position in the header, used to pick this field from each data row.
            /// </summary>
            public int Index { get; set; }

            /// <summary>
            /// Optional limit from LogJudge; a null value turns off that side of the check.
            /// </summary>
            public double? MinSpec { get; set; }

            public double? MaxSpec { get; set; }

            /// <summary>
            /// Lowest value seen so far; it stays null until a data row is read.
            /// </summary>
            public double? Min { get; set; }

            /// <summary>
            /// Highest value seen so far; it stays null until a data row is read.
            /// </summary>
            public double? Max { get; set; }
        }

        /// <summary>
        /// MessagePackパケットパラメータクラス
        /// </summary>
        [MessagePack.MessagePackObjectAttribute]
        protected sealed class ResponseParameter
        {
            /// <summary>
            /// LSI Thermal Diag Log Filename（参考）
            /// </summary>
            [MessagePack.KeyAttribute("lsiThermalDiagLogFilename")]
            public string LsiThermalDiagLogFilename { get; set; }

            /// <summary>
            /// LSI Thermal Diag Log
            /// </summary>
            [MessagePack.KeyAttribute("lsiThermalDiagLog")]
            public string LsiThermalDiagLog { get; set; }
        }

        /// <summary>
        /// MessagePackパケット要求コマンドブロッククラス
        /// </summary>
        [MessagePack.MessagePackObjectAttribute]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
        }

        /// <summary>
        /// MessagePackパケット応答コマンドブロッククラス
        /// </summary>
        [MessagePack.MessagePackObjectAttribute]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            [MessagePack.KeyAttribute("parameter")]
            public ResponseParameter Parameter { get; set; }
        }
    }
}
