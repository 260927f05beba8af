/*
 * Builds and judges the MessagePack exchange for a diagnostic command that carries no parameters
 * in either direction. CreateRequestData puts the class name and command version into a command
 * block and serializes it. JudgeResponseData decodes the reply and checks its status against the
 * requested judgement. Both methods are handed to DiagBase through the two delegate properties.
 * Any failure during judging first records the device error code through ErrorCodeOutput and then
 * leaves as a JigCustomException.
 */
using System;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDiag;
using MessagePack;
using MessagePack.Resolvers;

namespace LanteVo.Command.Diag
{
    internal class CheckUserDirectory : DiagBase
    {
        public CheckUserDirectory(DiagCommand diagCommand) : base(diagCommand)
        {
        }

        protected override RequestDataSetDelegate RequestDataSet => CreateRequestData;
        protected override ResponseDataSetDelegate ResponseDataSet => JudgeResponseData;

        /// <summary>
        /// データセット
        /// </summary>
        /// <param name="requestData">要求指定データ</param>
        private byte[] CreateRequestData(RequestData requestData)
        {
            // The command sent is the runtime class name, here "CheckUserDirectory", so renaming
            // the class changes the command string on the wire.
            var commandName = GetType().Name;

            // Convert.ToUInt32 throws OverflowException for a version outside the uint range, such
            // as a negative one.
            var requestMsgPackCmdBlock = new RequestMsgPackCmdBlock
            {
                Command = commandName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion)
            };

            var messagePackData = CreateMessagePack(requestMsgPackCmdBlock);

            return MessagePackSerializer.Serialize(messagePackData, ContractlessStandardResolverAllowPrivate.Instance);
        }

        /// <summary>
        /// 応答指定データの判定処理
        /// </summary>
        /// <param name="msgPack">受信したデータ</param>
        /// <param name="responseData">判定指定データ</param>
        private void JudgeResponseData(byte[] msgPack, ResponseData responseData)
        {
            // Created before the try so that both catch blocks can pass a non-null object to
            // ErrorCodeOutput even when Deserialize throws.
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, StandardResolverAllowPrivate.Instance);
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);
            }
            catch (JigCustomException)
            {
                ErrorCodeOutput(resultMsgPack);
                throw;
            }
            catch (Exception ex)
            {
                // Any failure other than JigCustomException, such as bytes that do not decode, is
                // logged as a parse error and wrapped, so callers see only JigCustomException.
                ErrorCodeOutput(resultMsgPack);
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// エラーコード情報の出力指示
        /// </summary>
        /// <param name="resultMsgPack">エラーコード情報</param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            var errorCode = string.Empty;
            var errorDetail = string.Empty; // エラーの詳細(現報無し)

            // The null-conditional covers a reply whose CommandBlock is null, such as the
            // pre-built object left when decoding failed. An error code of 255 becomes
            // "0x000000ff".
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                errorCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }
            JigExtensions.SetErrorPrintDetail(errorCode, errorDetail);
        }

        /// <summary>
        /// 要求データパラメータ
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestParameter
        {
        }

        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
        }

        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
        }
    }
}
