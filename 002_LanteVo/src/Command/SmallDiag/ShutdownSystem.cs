/*
 * Sends the SmallDiag shutdown command and checks only the status of the reply, which carries no
 * parameter block. The request is a MessagePack block named after this class with the requested
 * command version; the reply is decoded and its status judged, and any failure logs the error code
 * before a JigCustomException is thrown.
 */
using System;
using LanteVo.Common;
using MessagePack;

namespace LanteVo.Command.SmallDiag
{
    /// <summary>
    /// シャットダウン
    /// </summary>
    class ShutdownSystem : SmallDiagBase
    {
        public ShutdownSystem(SmallDiagCommand smallDiagCommand) : base(smallDiagCommand) { }

        protected override RequestDataSetDelegate RequestDataSet
        {
            get { return new RequestDataSetDelegate(CreateRequestData); }
        }

        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get { return new ResponseDataSetDelegate(JudgeResponseData); }
        }

        [MessagePackObject]
        sealed protected class RequestMsgPackCmdBlock : RequestCommandBlock { }

        [MessagePackObject]
        sealed protected class ResponseMsgPackCmdBlock : ResponseCommandBlock { }

        /// <summary>
        /// The class name "ShutdownSystem" becomes the command string, and Convert.ToUInt32 throws
        /// if the version cannot be held in a 32-bit unsigned number.
        /// </summary>
        byte[] CreateRequestData(LanteVo.Common.JigJsonSmallDiag.RequestData requestData)
        {
            // コマンドブロックの設定
            string commandName = this.GetType().Name;

            var commandBlock = new RequestMsgPackCmdBlock()
            {
                Command = commandName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion)
            };

            // リクエストのデータを作成
            var requestMsgPack = CreateMessagePack(commandBlock);

            return MessagePackSerializer.Serialize(requestMsgPack, MessagePack.Resolvers.ContractlessStandardResolverAllowPrivate.Instance);
        }

        void JudgeResponseData(byte[] msgPack, JigJsonSmallDiag.ResponseData responseData)
        {
            // Non-null from the start so ErrorCodeOutput can run when Deserialize throws.
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();

            try
            {
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);

                this.JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);
            }
            catch (JigCustomException)
            {
                // Rethrows the original exception after logging; unlike the information command,
                // nothing is attached to it here.
                this.ErrorCodeOutput(resultMsgPack);
                throw;
            }
            catch (Exception ex)
            {
                this.ErrorCodeOutput(resultMsgPack);
                LanteVo.Common.JigLogManager.Instance.SetErrorAsync($"{ex} / Can not parse.");

                // Other failures, including a malformed payload, are wrapped so the caller
                // receives a JigCustomException.
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// エラーコードを出力する処理
        /// </summary>
        /// <param name="resultMsgPack"></param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            // errDetail stays empty because there are no detail codes, and SetErrorPrintDetail is
            // called on every error path, with an empty code when the reply had none.
            var err = string.Empty;
            string errDetail = string.Empty;

            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                // Eight lower-case hex digits, e.g. 255 becomes "0x000000ff"; the log line below
                // prints the same digits without the "0x" prefix.
                err = $"0x{resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8")}";
                LanteVo.Common.JigLogManager.Instance.SetErrorAsync($"Diag Error Code:{resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8")}");
            }

            // エラーコードをログ出力
            JigExtensions.SetErrorPrintDetail(err, errDetail);
        }
    }
}
