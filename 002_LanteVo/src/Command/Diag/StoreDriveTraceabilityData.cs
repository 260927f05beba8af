/*
 * Sends a request whose nine parameters are the Iop, Diop and Vop values read from the Dvd, BdSl
 * and BdEx2 entries of JigStoreCmdResponse.Drive, then judges the reply status. CreateRequestData
 * and JudgeResponseData reach DiagBase through the two delegate properties. ErrorCodeOutput both
 * records the device error code and returns its log text. On the general failure path, that text
 * is attached to the wrapping JigCustomException.
 */
using System;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDiag;
using MessagePack;
using MessagePack.Resolvers;
using static LanteVo.Common.JigStoreCmdResponse;

namespace LanteVo.Command.Diag
{
    using Drive = LanteVo.Common.JigStoreCmdResponse.Drive;
    internal class StoreDriveTraceabilityData : DiagBase
    {
        public StoreDriveTraceabilityData(DiagCommand diagCommand) : base(diagCommand)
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
            // The class name is the command string sent to the device.
            var commandName = GetType().Name;

            #region リクエストデータ
            // Each entry's Data is cast to the key's type: Iop and Vop as UInt32, Diop as int. The
            // BdSl entries fill the iopBd, diopBd and vopBd keys.
            var requestMsgPackCmdBlock = new RequestMsgPackCmdBlock
            {
                Command = commandName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                Parameter = new RequestParameter
                {
                    IopDvd = (UInt32)Drive.IopDvd.Data,
                    IopBd = (UInt32)Drive.IopBdSl.Data,
                    IopBdex2 = (UInt32)Drive.IopBdEx2.Data,
                    DiopDvd = (int)Drive.DiopDvd.Data,
                    DiopBd = (int)Drive.DiopBdSl.Data,
                    DiopBdex2 = (int)Drive.DiopBdEx2.Data,
                    VopDvd = (UInt32)Drive.VopDvd.Data,
                    VopBd = (UInt32)Drive.VopBdSl.Data,
                    VopBdex2 = (UInt32)Drive.VopBdEx2.Data
                }
            };
            #endregion

            var messagePackData = CreateMessagePack(requestMsgPackCmdBlock);

            var messagePacker = MessagePackSerializer.Serialize(messagePackData, ContractlessStandardResolverAllowPrivate.Instance);

            // Parameters are logged only after serialization has succeeded.
            ParameterLogOutput(requestMsgPackCmdBlock.Parameter);

            return messagePacker;
        }

        /// <summary>
        /// 応答指定データの判定処理
        /// </summary>
        /// <param name="msgPack">受信したデータ</param>
        /// <param name="resData">判定指定データ</param>
        private void JudgeResponseData(byte[] msgPack, ResponseData resData)
        {
            // Pre-built so that both catch blocks can hand ErrorCodeOutput an object when
            // Deserialize throws.
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                resultMsgPack =
                    MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(
                        msgPack, StandardResolverAllowPrivate.Instance);
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, resData.Judge);
            }
            catch (JigCustomException)
            {
                // On this path the returned message is discarded and the original exception is
                // rethrown unchanged.
                ErrorCodeOutput(resultMsgPack);
                throw;
            }
            catch (Exception ex)
            {
                // Here the error-code text is kept and attached with AddMessage, so the wrapped
                // failure carries the device code alongside the original exception.
                var addMessage = ErrorCodeOutput(resultMsgPack);
                JigLogManager.Instance.SetErrorAsync(ex.Message);
                var cex = new JigCustomException(ex);
                cex.AddMessage(addMessage);
                throw cex;
            }
        }
        /// <summary>
        /// エラーコード情報の出力指示
        /// </summary>
        /// <param name="resultMsgPack">エラーコード情報</param>
        private string ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            var errorCodeMsg = string.Empty;
            var errorCode = string.Empty;
            var errorDetail = string.Empty; // エラーの詳細(現報無し)

            if (resultMsgPack.CommandBlock.ErrorCode != null)
            {
                errorCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                // For error code 4096 the returned and logged text is "Diag Error
                // Code:0x00001000".
                errorCodeMsg = "Diag Error Code:" + errorCode;
                JigLogManager.Instance.SetErrorAsync(errorCodeMsg);
            }
            JigExtensions.SetErrorPrintDetail(errorCode, errorDetail);
            // The text is empty when the reply had no error code, so AddMessage then receives an
            // empty string.
            return errorCodeMsg;
        }

        [MessagePackObject]
        public sealed class RequestParameter
        {
            /// <summary>
            /// These key strings are the names written into the MessagePack map, so changing one
            /// changes what the device receives.
            /// </summary>
            [Key("iopDvd")]
            public uint? IopDvd { get; set; }
            [Key("iopBd")]
            public uint? IopBd { get; set; }
            [Key("iopBdex2")]
            public uint? IopBdex2 { get; set; }
            [Key("diopDvd")]
            public int? DiopDvd { get; set; }
            [Key("diopBd")]
            public int? DiopBd { get; set; }
            [Key("diopBdex2")]
            public int? DiopBdex2 { get; set; }
            [Key("vopDvd")]
            public uint? VopDvd { get; set; }
            [Key("vopBd")]
            public uint? VopBd { get; set; }
            [Key("vopBdex2")]
            public uint? VopBdex2 { get; set; }
        }

        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            /// <summary>
            /// 要求データパラメータ
            /// </summary>
            [Key("parameter")]
            public RequestParameter Parameter { get; set; }
        }

        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
        }
    }
}
