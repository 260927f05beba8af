/*
 * Sends the GetOtpValue diag command and judges only the status of its reply; a successful reply's
 * otpValue bytes are not read here. On either failure path OutputFile runs first, tracing and
 * saving the OTP bytes through OtpLog when the reply carries both an error code and a value.
 * ErrorCodeOutput then logs the error code. Undecodable replies are logged as parse failures, and
 * every failure leaves the method as a JigCustomException.
 */
using System;

using MessagePack;
using MessagePack.Resolvers;

using LanteVo.Common;
using LanteVo.Common.Log;

namespace LanteVo.Command.Diag
{
    internal class GetOtpValue : DiagBase
    {
        #region ResponseParameter
        #region ResponseMsgPackCmdBlock
        /// <summary>
        /// Response Parameter
        /// </summary>
        [MessagePackObject]
        public sealed class ResponseParameter
        {
            #region Proprety
            /// <summary>
            /// Raw bytes, used only by OutputFile when a failed reply still carries them.
            /// </summary>
            [Key("otpValue")]
            public byte[] OtpValue { get; set; }
            #endregion
        }
        #endregion
        #endregion

        #region RequestMsgPackCmdBlock
        /// <summary>
        /// Request Msg Pack Cmd Block
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
        }
        #endregion

        #region ResponseMsgPackCmdBlock
        #region ResponseMsgPackCmdBlock
        /// <summary>
        /// Response Msg Pack Cmd Block
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            #region Proprety
            /// <summary>
            /// Response parameter
            /// </summary>
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }
            #endregion
        }
        #endregion
        #endregion

        /// <summary>
        /// コンストラクタ（親クラスを指定）
        /// </summary>
        /// <param name="diagCommand">DiagCommand</param>
        public GetOtpValue(DiagCommand diagCommand) : base(diagCommand)
        {

        }

        protected override RequestDataSetDelegate RequestDataSet
        {
            get
            {
                return new RequestDataSetDelegate(CreateRequestData);
            }
        }

        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get
            {
                return new ResponseDataSetDelegate(JudgeResponseData);
            }
        }

        /// <summary>
        /// 要求データ作成
        /// </summary>
        /// <param name="requestData">要求データ</param>
        /// <returns>要求データ（MessagePack）</returns>
        private byte[] CreateRequestData(JigJsonDiag.RequestData requestData)
        {
            // The command string sent is the runtime class name, so renaming this class changes
            // what is requested.
            string commandName = GetType().Name;

            RequestMsgPackCmdBlock requestMsgPack = new RequestMsgPackCmdBlock();
            requestMsgPack.Command = commandName;
            requestMsgPack.CommandVersion = Convert.ToUInt32(requestData.CommandVersion);

            // Convert.ToUInt32 above throws for a negative or non-numeric version; the
            // contractless resolver here differs from the attribute-based one used to decode the
            // reply.
            return MessagePackSerializer.Serialize(CreateMessagePack(requestMsgPack), ContractlessStandardResolverAllowPrivate.Instance);
        }

        /// <summary>
        /// 応答データ判定
        /// </summary>
        /// <param name="msgPack">MessagePack</param>
        /// <param name="responseData">レスポンスデータ</param>
        private void JudgeResponseData(byte[] msgPack, JigJsonDiag.ResponseData responseData)
        {
            // Created before the try so both catch blocks can pass a non-null object to OutputFile
            // and ErrorCodeOutput.
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();

            try
            {
                resultMsgPack = MessagePackSerializer
                    .Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>
                    (msgPack, StandardResolverAllowPrivate.Instance);

                // Only the status check decides success; nothing is stored or logged when it
                // returns normally.
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);
            }
            catch (JigCustomException)
            {
                // OutputFile runs before ErrorCodeOutput; if it throws, its JigCustomException
                // replaces the one being handled and the error code is not logged.
                OutputFile(resultMsgPack);
                ErrorCodeOutput(resultMsgPack);
                throw;
            }
            catch (Exception ex)
            {
                OutputFile(resultMsgPack);
                ErrorCodeOutput(resultMsgPack);
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                // Wrapping means decoding errors and other failures leave this method as
                // JigCustomException, after the log entry above.
                throw new JigCustomException(ex);
            }
        }

        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            string errorCode = string.Empty;
            string errorDetail = string.Empty;

            // The null-conditional covers a reply whose CommandBlock was never filled; without an
            // error code the code string stays empty.
            if (resultMsgPack.CommandBlock?.ErrorCode.HasValue == true)
            {
                errorCode = $"0x{resultMsgPack.CommandBlock.ErrorCode.Value:x8}";
                JigLogManager.Instance.SetErrorAsync($@"Diag Error Code:0x{resultMsgPack.CommandBlock.ErrorCode.Value:x8}");
            }

            // errorDetail is never filled in this command, so only the code, or an empty string,
            // is passed on.
            JigExtensions.SetErrorPrintDetail(errorCode, errorDetail);
        }

        private void OutputFile(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            try
            {
                // Both conditions must hold: a reply with an OTP value but no error code, or an
                // error code but no value, saves nothing.
                if (resultMsgPack.CommandBlock.ErrorCode.HasValue &&
                    resultMsgPack.CommandBlock.Parameter?.OtpValue != null)
                {
                    byte[] otpValue = resultMsgPack.CommandBlock.Parameter.OtpValue;
                    JigLogManager.Instance.SetTraceAsync($"OTP Value:{otpValue.ToByteString()}");

                    // OutputFile is called only from the catch blocks of JudgeResponseData, so
                    // OtpLog receives values only for replies that failed judgement.
                    OtpLog.Instance.Save(otpValue);
                }
            }
            catch (Exception ex)
            {
                // Any failure while tracing or saving is wrapped in JigCustomException and
                // propagates out of the calling catch block.
                throw new JigCustomException(ex);
            }
        }
    }
}
