/*
 * Sends a process-flag offset and byte array to the diagnostics target and reads back the target's
 * flag bytes, storing them as a hex string in JigStoreCmdResponse.Common.KouteiFlag.
 * CreateRequestData and JudgeResponseData are handed to SmallDiagBase through the RequestDataSet
 * and ResponseDataSet overrides. The first turns the JSON request into a MessagePack packet, and
 * the second decodes the reply, judges its status and stores the flag. On each failure path
 * ErrorCodeOutput reports the reply's error code before the exception leaves.
 */
using System;
using MessagePack;
using MessagePack.Resolvers;
using LanteVo.Common;
using LanteVo.Common.Log;
using static LanteVo.Common.JigJsonSmallDiag;

namespace LanteVo.Command.SmallDiag
{
    // ControlManufacturingProcessFlagコマンド
    internal class ControlManufacturingProcessFlag : SmallDiagBase
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="smallDiagCommand">スモールダイアグコマンドのインスタンス</param>
        public ControlManufacturingProcessFlag(SmallDiagCommand smallDiagCommand) : base(smallDiagCommand) { }

        /// <summary>
        /// デリゲート
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet { get { return CreateRequestData; } }

        /// <summary>
        /// デリゲート
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet { get { return JudgeResponseData; } }

        /// <summary>
        /// RequestParameter
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestParameter
        {
            /// <summary>
            /// Offset
            /// </summary>
            [Key("offset")]
            public int? Offset { get; set; }

            /// <summary>
            /// 工程FLAG
            /// </summary>
            [Key("flag")]
            public byte[] Flag { get; set; }
        }

        /// <summary>
        /// ResponseParameter
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseParameter
        {
            /// <summary>
            /// 工程FLAG
            /// </summary>
            [Key("flag")]
            public byte[] Flag { get; set; }
        }

        /// <summary>
        /// RequestCmdBlock
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            /// <summary>
            /// RequestParameter
            /// </summary>
            [Key("parameter")]
            public RequestParameter Parameter { get; set; }
        }

        /// <summary>
        /// ResponseMsgPackCmdBlock
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            /// <summary>
            /// ResponseParameter
            /// </summary>
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }
        }

        /// <summary>
        /// ControlManufacturingProcessFlag要求電文作成処理
        /// </summary>
        /// <param name="requestData">要求データ(JSON)</param>
        /// <returns>メッセージパック</returns>
        private byte[] CreateRequestData(RequestData requestData)
        {
            // The runtime class name is the command name sent to the target.
            string srverCmdName = GetType().Name;

            // Flag arrives as a hex string and is converted with HexChange2Byte. A null flag stays
            // null rather than becoming an empty array, and the log line below then shows an empty
            // string.
            var parameter = new RequestParameter
            {
                Offset = requestData.Offset,
                Flag = requestData.Flag == null ? null : requestData.Flag.HexChange2Byte(),
            };
            JigLogManager.Instance.SetInfoAsync("Offset:" + parameter.Offset);
            string flagByteString = parameter.Flag == null ? string.Empty : parameter.Flag.ToByteString();
            JigLogManager.Instance.SetInfoAsync("Koutei Flag:" + flagByteString);

            // CommandVersion must convert to uint, otherwise Convert.ToUInt32 throws out of this
            // method.
            var requestCmdBlock = new RequestMsgPackCmdBlock
            {
                Command = srverCmdName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                Parameter = parameter,
            };

            var resultMsgPack =
                MessagePackSerializer.Serialize(
                    CreateMessagePack(requestCmdBlock), ContractlessStandardResolverAllowPrivate.Instance);

            ParameterLogOutput(parameter);

            return resultMsgPack;
        }

        /// <summary>
        /// ControlManufacturingProcessFlag応答MessagePack解析
        /// </summary>
        /// <param name="msgPack">MessagePack</param>
        /// <param name="responseData">応答データ(JSON)</param>
        private void JudgeResponseData(byte[] msgPack, ResponseData responseData)
        {
            // レスポンスデータのデシリアライズ処理
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, StandardResolverAllowPrivate.Instance);

                // The flag is stored only after the status judgement returns; if the judgement
                // throws, KouteiFlag keeps its previous value.
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);

                // BitConverter.ToString gives dash-separated uppercase pairs, so bytes 01 AB
                // become 01-AB and then 01AB. A missing parameter block or a null flag throws
                // here, and the general catch wraps that exception.
                JigStoreCmdResponse.Common.KouteiFlag.Data = BitConverter.ToString(resultMsgPack.CommandBlock.Parameter.Flag).Replace("-", string.Empty);
                JigLogManager.Instance.SetInfoAsync("Get Koutei Flag:" + JigStoreCmdResponse.Common.KouteiFlag.Data);
            }
            catch (JigCustomException)
            {
                // エラーコードのログ・表示出力処理
                ErrorCodeOutput(resultMsgPack);
                // The judgement's own exception is rethrown unchanged after the error code is
                // shown.
                throw;
            }
            catch (Exception ex)
            {
                // エラーコードのログ・表示出力処理
                ErrorCodeOutput(resultMsgPack);
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                // Other exceptions, parse failures included, are wrapped so that callers only see
                // JigCustomException.
                throw new JigCustomException(ex);
            }
        }

        // エラーコード出力
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            string featureCode = string.Empty;
            // This command has no detail codes, so errorDetail is always passed empty.
            string errorDetail = string.Empty;

            // エラーコードの出力
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                featureCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                // This log line omits the 0x prefix that featureCode carries.
                JigLogManager.Instance.SetErrorAsync("SmallDiag Error Code:" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }

            // 結果表示
            JigExtensions.SetErrorPrintDetail(featureCode, errorDetail);
        }
    }
}
