/*
 * Sends the GetDriveCondition diag command and copies the ten string values of its reply into the
 * matching JigStoreCmdResponse.Diag entries, logging each one, where they remain after this call.
 * The request carries only the command name and version. A reply may also carry a block of four
 * optional detail error codes next to the main error code. Those codes are examined only on
 * failure, when ErrorCodeOutput logs them, builds a text summary and attaches one dialog message
 * per present code to the JigCustomException being thrown.
 */
using System;

using MessagePack;
using MessagePack.Resolvers;

using LanteVo.Common;
using LanteVo.Common.Log;

namespace LanteVo.Command.Diag
{
    internal class GetDriveCondition : DiagBase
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
            /// Every value arrives as a string and is stored as-is; nothing here parses or
            /// range-checks it.
            /// </summary>
            [Key("opTemperature")]
            public string OpTemperature { get; set; }

            [Key("iopDvd")]
            public string IopDvd { get; set; }

            [Key("iopBd")]
            public string IopBd { get; set; }

            [Key("iopBdex2")]
            public string IopBdex2 { get; set; }

            [Key("diopDvd")]
            public string DiopDvd { get; set; }

            [Key("diopBd")]
            public string DiopBd { get; set; }

            [Key("diopBdex2")]
            public string DiopBdex2 { get; set; }

            [Key("vopDvd")]
            public string VopDvd { get; set; }

            [Key("vopBd")]
            public string VopBd { get; set; }

            [Key("vopBdex2")]
            public string VopBdex2 { get; set; }
            #endregion
        }
        #endregion

        /// <summary>
        /// Optional per-item error codes: DetailErrorCodeOutput skips each null member, and each
        /// present one adds a log line, a summary line and a dialog message.
        /// </summary>
        [MessagePackObject]
        public sealed class DetailErrorCode
        {
            #region Proprety
            [Key("iop")]
            public int? Iop { get; set; }

            [Key("iopBdex2")]
            public int? IopBdex2 { get; set; }

            [Key("vop")]
            public int? Vop { get; set; }

            [Key("vopBdex2")]
            public int? VopBdex2 { get; set; }
            #endregion
        }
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

            /// <summary>
            /// Sits beside the base error code in the reply's command block and is read only by
            /// ErrorCodeOutput.
            /// </summary>
            [Key("detailErrorCode")]
            public DetailErrorCode DetailErrorCode { get; set; }
            #endregion
        }
        #endregion
        #endregion

        /// <summary>
        /// コンストラクタ（親クラスを指定）
        /// </summary>
        /// <param name="diagCommand">DiagCommand</param>
        public GetDriveCondition(DiagCommand diagCommand) : base(diagCommand)
        {

        }

        /// <summary>
        /// Registers CreateRequestData with the base class as the request builder; ResponseDataSet
        /// below registers JudgeResponseData as the reply handler.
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
            // Convert.ToUInt32 throws if the version is negative or not numeric, which happens
            // before anything is serialised.
            requestMsgPack.CommandVersion = Convert.ToUInt32(requestData.CommandVersion);

            // Encoded with the contractless resolver, while the reply is decoded with the
            // attribute-based standard resolver, so the reply types depend on their Key
            // attributes.
            return MessagePackSerializer.Serialize(CreateMessagePack(requestMsgPack), ContractlessStandardResolverAllowPrivate.Instance);
        }

        /// <summary>
        /// 応答データ判定
        /// </summary>
        /// <param name="msgPack">MessagePack</param>
        /// <param name="responseData">レスポンスデータ</param>
        private void JudgeResponseData(byte[] msgPack, JigJsonDiag.ResponseData responseData)
        {
            // Created before the try so ErrorCodeOutput always receives an object, even when
            // deserialisation throws.
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();

            try
            {
                resultMsgPack = MessagePackSerializer
                    .Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>
                    (msgPack, StandardResolverAllowPrivate.Instance);

                // Values are stored only after the status check returns; if it throws, the
                // JigStoreCmdResponse entries keep whatever they held before.
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);
                // A missing Parameter throws a NullReferenceException here, before any value is
                // stored, and is then handled as a parse failure.
                JigStoreCmdResponse.Diag.OpTemperature.Data = resultMsgPack.CommandBlock.Parameter.OpTemperature;
                JigLogManager.Instance.SetInfoAsync($"OP Temperature:{JigStoreCmdResponse.Diag.OpTemperature.Data}");
                JigStoreCmdResponse.Diag.IopDvd.Data = resultMsgPack.CommandBlock.Parameter.IopDvd;
                JigLogManager.Instance.SetInfoAsync($"IOP DVD:{JigStoreCmdResponse.Diag.IopDvd.Data}");
                JigStoreCmdResponse.Diag.IopBd.Data = resultMsgPack.CommandBlock.Parameter.IopBd;
                JigLogManager.Instance.SetInfoAsync($"IOP BD:{JigStoreCmdResponse.Diag.IopBd.Data}");
                JigStoreCmdResponse.Diag.IopBdex2.Data = resultMsgPack.CommandBlock.Parameter.IopBdex2;
                JigLogManager.Instance.SetInfoAsync($"IOP BDEX2:{JigStoreCmdResponse.Diag.IopBdex2.Data}");
                JigStoreCmdResponse.Diag.DiopDvd.Data = resultMsgPack.CommandBlock.Parameter.DiopDvd;
                JigLogManager.Instance.SetInfoAsync($"DIOP DVD:{JigStoreCmdResponse.Diag.DiopDvd.Data}");
                JigStoreCmdResponse.Diag.DiopBd.Data = resultMsgPack.CommandBlock.Parameter.DiopBd;
                JigLogManager.Instance.SetInfoAsync($"DIOP BD:{JigStoreCmdResponse.Diag.DiopBd.Data}");
                JigStoreCmdResponse.Diag.DiopBdex2.Data = resultMsgPack.CommandBlock.Parameter.DiopBdex2;
                JigLogManager.Instance.SetInfoAsync($"DIOP BDEX2:{JigStoreCmdResponse.Diag.DiopBdex2.Data}");
                JigStoreCmdResponse.Diag.VopDvd.Data = resultMsgPack.CommandBlock.Parameter.VopDvd;
                JigLogManager.Instance.SetInfoAsync($"VOP DVD:{JigStoreCmdResponse.Diag.VopDvd.Data}");
                JigStoreCmdResponse.Diag.VopBd.Data = resultMsgPack.CommandBlock.Parameter.VopBd;
                JigLogManager.Instance.SetInfoAsync($"VOP BD:{JigStoreCmdResponse.Diag.VopBd.Data}");
                JigStoreCmdResponse.Diag.VopBdex2.Data = resultMsgPack.CommandBlock.Parameter.VopBdex2;
                JigLogManager.Instance.SetInfoAsync($"VOP BDEX2:{JigStoreCmdResponse.Diag.VopBdex2.Data}");
            }
            catch (JigCustomException ex)
            {
                // The caught exception is passed by ref so DetailErrorCodeOutput can add dialog
                // messages to it; since nothing reassigns it, the bare throw rethrows the same
                // object with those messages attached.
                ErrorCodeOutput(resultMsgPack, ref ex);
                throw;
            }
            catch (Exception ex)
            {
                // The wrapper is built before ErrorCodeOutput runs so that the detail-code
                // messages land on the exception actually thrown.
                var nex = new JigCustomException(ex);
                ErrorCodeOutput(resultMsgPack, ref nex);
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                throw nex;
            }
        }

        /// <summary>
        /// Runs only from the catch blocks. Logs the base error code, then visits the four detail
        /// codes in a fixed order (Iop, IopBdex2, Vop, VopBdex2), appending to errorDetail and
        /// adding messages to cex, and finally passes the code and the accumulated detail to
        /// JigExtensions.SetErrorPrintDetail together.
        /// </summary>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack, ref JigCustomException cex)
        {
            string errorCode = string.Empty;
            string errorDetail = string.Empty;

            if (resultMsgPack.CommandBlock?.ErrorCode.HasValue == true)
            {
                errorCode = $"0x{resultMsgPack.CommandBlock.ErrorCode.Value:x8}";
                JigLogManager.Instance.SetErrorAsync($@"Diag Error Code:0x{resultMsgPack.CommandBlock.ErrorCode.Value:x8}");
            }

            // Null-conditional so a reply that failed to decode, or one without detailErrorCode,
            // skips the detail pass.
            if (resultMsgPack.CommandBlock?.DetailErrorCode != null)
            {
                // nameof yields only the final member name, so the key reported here is "Iop", not
                // the full access path.
                DetailErrorCodeOutput(nameof(resultMsgPack.CommandBlock.DetailErrorCode.Iop), resultMsgPack.CommandBlock.DetailErrorCode.Iop, ref cex, ref errorDetail);
                DetailErrorCodeOutput(nameof(resultMsgPack.CommandBlock.DetailErrorCode.IopBdex2), resultMsgPack.CommandBlock.DetailErrorCode.IopBdex2, ref cex, ref errorDetail);
                DetailErrorCodeOutput(nameof(resultMsgPack.CommandBlock.DetailErrorCode.Vop), resultMsgPack.CommandBlock.DetailErrorCode.Vop, ref cex, ref errorDetail);
                DetailErrorCodeOutput(nameof(resultMsgPack.CommandBlock.DetailErrorCode.VopBdex2), resultMsgPack.CommandBlock.DetailErrorCode.VopBdex2, ref cex, ref errorDetail);
            }

            // Example: with Iop = 16 and the rest null, errorDetail is "Detail
            // Error(Iop):0x00000010\n"; with no codes present both strings stay empty.
            JigExtensions.SetErrorPrintDetail(errorCode, errorDetail);
        }

        /// <summary>
        /// Does nothing for a null code. errorDetail is taken by ref because each call appends to
        /// the same string; ex is only added to, never reassigned, so the caller's exception object
        /// is the one that collects the messages.
        /// </summary>
        private static void DetailErrorCodeOutput(string detailErrorCodeKey, int? detailErrorCode, ref JigCustomException ex, ref string errorDetail)
        {
            if (detailErrorCode.HasValue)
            {
                // For an int, x8 renders negatives in two's complement, so -1 becomes
                // "0xffffffff".
                string detailErrorCodeHex = $"0x{detailErrorCode.Value:x8}";
                errorDetail += $"Detail Error({detailErrorCodeKey}):{detailErrorCodeHex}\n";
                JigLogManager.Instance.SetErrorAsync($"Detail Error({detailErrorCodeKey}):{detailErrorCodeHex}");

                // The dialog title and body come back from JigNgDialogMsgMaker as a pair built
                // from the member name and the hex code.
                var errorMessage = JigNgDialogMsgMaker.Diag.DetailErrorCode(detailErrorCodeKey, detailErrorCodeHex);
                var errorTitle = errorMessage.Item1;
                var errorMessageString = errorMessage.Item2;
                ex.AddNgDialogIndividualMessage(errorTitle, errorMessageString, true);
            }
        }
    }
}
