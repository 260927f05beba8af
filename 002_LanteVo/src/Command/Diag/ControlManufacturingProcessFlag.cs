/*
 * Builds the ControlManufacturingProcessFlag request from an offset and an optional hex flag
 * string. It parses the flag bytes in the reply into the shared
 * JigStoreCmdResponse.Common.KouteiFlag.Data string. This class defines no exchange method;
 * CreateRequestData and JudgeResponseData are reached through the RequestDataSet and
 * ResponseDataSet delegates. When parsing fails, the device error code is logged and set as the
 * error print detail before the exception is rethrown.
 */
using System;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDiag;
using static LanteVo.Common.JigStoreCmdResponse;
using log4net;
using MessagePack;

namespace LanteVo.Command.Diag
{
    /// <summary>
    /// FlagRW 公正情報領域フラグ取得/更新クラス
    /// </summary>
    class ControlManufacturingProcessFlag : DiagBase
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="diagCommand">診断コマンドオブジェクト</param>
        public ControlManufacturingProcessFlag(DiagCommand diagCommand) : base(diagCommand) { }

        /// <summary>
        /// リクエストデータセット処理関数ポインタプロパティ
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet
        {
            // This class has no exchange method of its own, so these two delegates are the only
            // route to CreateRequestData and JudgeResponseData.
            get{ return CreateRequestData; }
        }

        /// <summary>
        /// レスポンスデータジャッジ処理関数ポインタプロパティ
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get { return JudgeResponseData; }
        }

        /// <summary>
        /// リクエストデータ設定処理
        /// </summary>
        /// <param name="requestData">リクエストデータ</param>
        /// <returns>シリアライズデータ</returns>
        private byte[] CreateRequestData(RequestData requestData)
        {
            // The runtime type name becomes the command name sent to the device.
            string className = this.GetType().Name;

            // パラメータ作成
            var param = new RequestParameter
            {
                Offset = requestData.Offset,
                Flag = requestData.Flag == null ? null : JigExtensions.HexChange2Byte(requestData.Flag),
            };

            // パラメータログ出力
            JigLogManager.Instance.SetInfoAsync("Offset:" + param.Offset);
            // A null Flag stays null, is logged as an empty string and is sent as nil. Otherwise
            // the bytes produced by HexChange2Byte are logged through ToByteString.
            string flagAvailability = param.Flag == null ? string.Empty : param.Flag.ToByteString();
            JigLogManager.Instance.SetInfoAsync("Koutei Flag:" + flagAvailability);

            // コマンドブロック作成
            var cmd = new RequestMsgPackCmdBlock
            {
                Command = className,
                CommandVersion = System.Convert.ToUInt32(requestData.CommandVersion),
                Parameter = param
            };

            // メッセージパック作成
            var req = CreateMessagePack(cmd);
            var msgPack = MessagePackSerializer.Serialize(req, MessagePack.Resolvers.ContractlessStandardResolverAllowPrivate.Instance);

            // パラメータログ出力
            ParameterLogOutput(param);

            return msgPack;
        }

        /// <summary>
        /// レスポンスデータジャッジ処理
        /// </summary>
        /// <param name="msgPack">レスポンスデータ</param>
        /// <param name="responseData">レスポンスデータ</param>
        private void JudgeResponseData(byte[] msgPack, ResponseData responseData)
        {
            // The empty starting value lets the catch blocks call ErrorCodeOutput even when
            // Deserialize throws before anything is assigned.
            var deseriarizeData = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            
            // レスポンスデータDeserialize
            try
            {
                deseriarizeData = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);

                // コマンド結果ステータス確認
                JudgeDiagCommandResponseStatus(deseriarizeData.CommandBlock, responseData.Judge);
                // Runs only after the status check returns. BitConverter.ToString gives uppercase
                // pairs joined by dashes, which Replace strips: bytes 0A FF become 0A-FF and then
                // 0AFF. The value overwrites a static store, so other readers of KouteiFlag.Data
                // see the latest reply. A missing Parameter or Flag throws here and is wrapped by
                // the general catch.
                LanteVo.Common.JigStoreCmdResponse.Common.KouteiFlag.Data = BitConverter.ToString(deseriarizeData.CommandBlock.Parameter.Flag).Replace("-", string.Empty);
                JigLogManager.Instance.SetInfoAsync("Get Koutei Flag:" + LanteVo.Common.JigStoreCmdResponse.Common.KouteiFlag.Data);
            }
            catch (JigCustomException)
            {
                // A JigCustomException passes through unchanged; other exceptions are logged and
                // wrapped.
                ErrorCodeOutput(deseriarizeData);
                throw;
            }
            catch (Exception ex)
            {
                ErrorCodeOutput(deseriarizeData);
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// エラーコード出力
        /// </summary>
        /// <param name="resultMsgPack">デシリアライズ結果</param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            // printDetail is never filled here, so SetErrorPrintDetail always gets an empty
            // detail. When the reply has no error code, the code it gets is empty too.
            string errorCode = string.Empty;
            string printDetail = string.Empty;

            // エラーコード出力
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                errorCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                // The logged code lacks the 0x prefix that errorCode carries: 4096 is logged as
                // 00001000 but passed on as 0x00001000.
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }
            JigExtensions.SetErrorPrintDetail(errorCode, printDetail);
        }

        /// <summary>
        /// ControlManufacturingProcessFlagのリクエスト電文パラメータ
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestParameter
        {
            /// <summary>
            /// Optional; a null offset is written as nil under its key.
            /// </summary>
            [Key("offset")]
            public Nullable<int> Offset { get; set; }

            [Key("flag")]
            public Byte[] Flag { get; set; }
        }

        /// <summary>
        /// ControlManufacturingProcessFlagのレスポンス電文パラメータ
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseParameter
        {
            /// <summary>
            /// The flag bytes returned by the device, which JudgeResponseData turns into hex text.
            /// </summary>
            [Key("flag")]
            public Byte[] Flag { get; set; }
        }

        /// <summary>
        /// ControlManufacturingProcessFlagのリクエスト電文コマンドブロック
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            /// <summary>
            /// CommandBlockパラメータ
            /// </summary>
            [Key("parameter")]
            public RequestParameter Parameter { get; set; }
        }

        /// <summary>
        /// ControlManufacturingProcessFlagのレスポンス電文コマンドブロック
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            /// <summary>
            /// CommandBlockパラメータ
            /// </summary>
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }
        }
    }
}
