/*
 * Sends the GetBootParameter diag command and checks the byte array returned under the key
 * bootParameter against the expected value in the response data. CreateRequestData packs a request
 * block carrying only the command name and version. JudgeResponseData unpacks the reply, runs the
 * base-class status check, turns the returned bytes into a hex string and compares it with the
 * expected text. A mismatch or a decoding failure ends as a JigCustomException, and on each
 * failure path ErrorCodeOutput first logs and records the reply's error code if one was returned.
 */
using System;

using MessagePack;
using MessagePack.Resolvers;

using LanteVo.Common;

namespace LanteVo.Command.Diag
{
    internal class GetBootParameter : DiagBase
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
            /// Raw bytes from the reply; JudgeResponseData renders them as a dash-free hex string
            /// before comparing.
            /// </summary>
            [Key("bootParameter")]
            public byte[] BootParameter { get; set; }
            #endregion
        }
        #endregion
        #endregion

        #region RequestParameter
        #region RequestMsgPackCmdBlock
        /// <summary>
        /// Request Parameter
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestParameter
        {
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
        public GetBootParameter(DiagCommand diagCommand) : base(diagCommand)
        {

        }

        /// <summary>
        /// Gives the base class CreateRequestData as the builder of the outgoing MessagePack bytes;
        /// ResponseDataSet below does the same for the reply handler.
        /// </summary>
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
            // Convert.ToUInt32 throws if the version cannot be expressed as an unsigned 32-bit
            // number, for example a negative value or non-numeric text.
            requestMsgPack.CommandVersion = Convert.ToUInt32(requestData.CommandVersion);

            // Serialising uses the contractless resolver with private members allowed, while
            // JudgeResponseData decodes with the attribute-based standard resolver, so the reply
            // types depend on their Key attributes.
            return MessagePackSerializer.Serialize(CreateMessagePack(requestMsgPack), ContractlessStandardResolverAllowPrivate.Instance);
        }

        /// <summary>
        /// 応答データ判定
        /// </summary>
        /// <param name="msgPack">MessagePack</param>
        /// <param name="responseData">レスポンスデータ</param>
        private void JudgeResponseData(byte[] msgPack, JigJsonDiag.ResponseData responseData)
        {
            // Created before the try so the catch blocks can hand ErrorCodeOutput a non-null
            // object even when deserialisation itself throws.
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();

            try
            {
                resultMsgPack = MessagePackSerializer
                    .Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>
                    (msgPack, StandardResolverAllowPrivate.Instance);

                // Status is judged before the parameter is read; if this throws a
                // JigCustomException, the comparison below never runs and the first catch handles
                // it.
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);
                // BitConverter.ToString turns bytes {0x0A, 0xB1} into "0A-B1", and removing the
                // dashes leaves "0AB1". A null BootParameter makes this throw, which the general
                // catch reports as a parse failure.
                string readBootParameter = BitConverter.ToString(resultMsgPack.CommandBlock.Parameter.BootParameter).Replace("-", string.Empty);
                JigLogManager.Instance.SetInfoAsync("Boot Parameter Result : " + readBootParameter);


                // Both sides are lower-cased, so "0AB1" matches an expected "0ab1"; a null
                // expected Data throws here and is also handled as a parse failure.
                if (!readBootParameter.ToLower().Equals(responseData.Data.ToLower()))
                {
                    string errorMessage = $"Boot Parameter value is not match.";
                    JigLogManager.Instance.SetErrorAsync(errorMessage);
                    try
                    {
                        // The ArgumentException is thrown and caught at once only to become the
                        // inner exception of a JigCustomException classed as a spec NG, which also
                        // gets the command name and a dialog message built from the label, actual
                        // and expected values.
                        throw new ArgumentException(errorMessage + "Result : " + readBootParameter);
                    }
                    catch (Exception e)
                    {
                        var ex = new JigCustomException(e, JigCustomException.CommandType.MoseDiag,
                            JigCustomException.NgTypeIndex.SpecNg);
                        ex.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(GetBootParameter)));
                        var result = JigNgDialogMsgMaker.Common.SpecJudge("Boot Parameter", readBootParameter.ToLower(),
                            responseData.Data.ToLower());
                        ex.AddNgDialogIndividualMessage(result.Item1, result.Item2, true);
                        // This throw leaves the inner catch but stays inside the outer try, so it
                        // lands in the JigCustomException catch below, which logs the error code
                        // and rethrows it unchanged.
                        throw ex;
                    }
                }
            }
            catch (JigCustomException)
            {
                ErrorCodeOutput(resultMsgPack);
                throw;
            }
            catch (Exception ex)
            {
                ErrorCodeOutput(resultMsgPack);
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                // Any other failure, such as decoding errors or null fields, is logged and wrapped
                // in JigCustomException before leaving the method.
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
                // x8 writes eight lower-case hex digits, so an error code of 255 becomes
                // "0x000000ff".
                errorCode = $"0x{resultMsgPack.CommandBlock.ErrorCode.Value:x8}";
                JigLogManager.Instance.SetErrorAsync($@"Diag Error Code:0x{resultMsgPack.CommandBlock.ErrorCode.Value:x8}");
            }

            // errorDetail is never filled in this command, so only the code, or an empty string,
            // is passed on.
            JigExtensions.SetErrorPrintDetail(errorCode, errorDetail);
        }
    }
}
