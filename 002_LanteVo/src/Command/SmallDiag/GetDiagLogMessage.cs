/*
 * Asks the diagnostics target for its diagnostic log text and hands the returned string to
 * BigDiagLog for saving. The request carries only the command name and version. The reply's
 * parameter holds the log, and its detail error block is an empty type, so ErrorCodeOutput reports
 * only the top-level error code. Both methods reach SmallDiagBase through the delegate overrides.
 */
using MessagePack;
using MessagePack.Resolvers;
using LanteVo.Common;
using LanteVo.Common.Log;
using System;
using static LanteVo.Common.JigJsonSmallDiag;

namespace LanteVo.Command.SmallDiag
{
    // GetDiagLogMessageコマンド
    internal class GetDiagLogMessage : SmallDiagBase
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="smallDiagCommand">スモールダイアグコマンドのインスタンス</param>
        public GetDiagLogMessage(SmallDiagCommand smallDiagCommand) : base(smallDiagCommand) { }

        /// <summary>
        /// デリゲート
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet { get { return CreateRequestData; } }

        /// <summary>
        /// デリゲート
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet { get { return JudgeResponseData; } }

        /// <summary>
        /// ResponseParameter
        /// </summary>
        [MessagePackObject]
        public sealed class ResponseParameter
        {
            /// <summary>
            /// ログ情報
            /// </summary>
            [Key("log")]
            public string Log { get; set; }
        }

        /// <summary>
        /// DetailErrorCodeなし
        /// </summary>
        [MessagePackObject]
        public sealed class DetailErrorCode { }

        /// <summary>
        /// RequestCmdBlock
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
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

            /// <summary>
            /// DetailErrorCode
            /// </summary>
            [Key("detailErrorCode")]
            public DetailErrorCode DetailErrorCode { get; set; }
        }

        // GetDiagLogMessage要求電文作成処理
        private byte[] CreateRequestData(RequestData requestData)
        {
            // The runtime class name is sent as the command name.
            string srverCmdName = GetType().Name;

            var requestCmdBlock = new RequestMsgPackCmdBlock
            {
                Command = srverCmdName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion)
            };

            // No parameter block is added, because RequestMsgPackCmdBlock declares no fields of
            // its own.
            return
                MessagePackSerializer.Serialize(
                    CreateMessagePack(requestCmdBlock), ContractlessStandardResolverAllowPrivate.Instance);
        }
        private void JudgeResponseData(byte[] msgPack, ResponseData responseData)
        {
            // Created up front so ErrorCodeOutput gets a non-null object if deserialization fails.
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                // MessagePack解析
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, StandardResolverAllowPrivate.Instance);
                // The log is saved only if this returns without throwing. A missing parameter
                // block then throws a NullReferenceException, which the general catch wraps.
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);

                // ログ情報保存
                string log = resultMsgPack.CommandBlock.Parameter.Log;
                BigDiagLog.Instance.Save(log);
            }
            catch (JigCustomException)
            {
                // エラーコードのログ・表示出力処理
                ErrorCodeOutput(resultMsgPack);
                // Rethrown as it is after the error code is reported.
                throw;
            }
            catch (Exception ex)
            {
                // エラーコードのログ・表示出力処理
                ErrorCodeOutput(resultMsgPack);
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                // Any other failure becomes a JigCustomException that wraps the original.
                throw new JigCustomException(ex);
            }
        }

        // エラーコード出力
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            string featureCode = string.Empty;
            // Always empty, because this command has no detail codes.
            string errorDetail = string.Empty;

            // エラーコードの出力
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                featureCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                // Unlike ControlManufacturingProcessFlag and GetEmcErrorLog, this log line reuses
                // featureCode and so includes the 0x prefix.
                JigLogManager.Instance.SetErrorAsync("SmallDiag Error Code:" + featureCode);
            }

            // 結果表示
            JigExtensions.SetErrorPrintDetail(featureCode, errorDetail);
        }
    }
}
