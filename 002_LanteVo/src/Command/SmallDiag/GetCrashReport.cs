/*
 * Asks the device for its crash report and checks the reply status first. It then logs the size of
 * the returned bytes. Non-empty data goes to CrashReportLog for saving, and an empty array only
 * logs that no report exists. Parse, status and save failures all log the device error code, if
 * present, and reach the caller as a JigCustomException.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonSmallDiag;
using LanteVo.Common.Log;
using MessagePack;
using Resolvers = MessagePack.Resolvers;
using System;

namespace LanteVo.Command.SmallDiag
{
    /// <summary>
    /// Get CrashReport.
    /// </summary>
    internal class GetCrashReport : SmallDiagBase
    {
        public GetCrashReport(SmallDiagCommand smallDiagCommand) : base(smallDiagCommand)
        {
        }

        protected override RequestDataSetDelegate RequestDataSet
        {
            get
            {
                return CreateRequestData;
            }
        }

        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get
            {
                return JudgeResponseData;
            }
        }

        /// <summary>
        /// Create request data.
        /// </summary>
        /// <param name="requestData">Request Data.</param>
        private byte[] CreateRequestData(RequestData requestData)
        {
            // The command name sent is the class name, so renaming the class changes the request.
            string commandName = GetType().Name;

            var requestMsgPackCmdBlock = new RequestMsgPackCmdBlock
            {
                Command = commandName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion)
            };
            var requestMsgPack = CreateMessagePack(requestMsgPackCmdBlock);

            return MessagePackSerializer.Serialize(requestMsgPack, Resolvers.ContractlessStandardResolverAllowPrivate.Instance);
        }

        /// <summary>
        /// Judge response data.
        /// </summary>
        /// <param name="msgPack">Msgpack.</param>
        private void JudgeResponseData(byte[] msgPack, ResponseData responseData)
        {
            // Starts as an empty object so ErrorCodeOutput has a non-null argument even if
            // deserialization throws.
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, Resolvers.StandardResolverAllowPrivate.Instance);

                // The status is judged before the report is read, so a failing status throws
                // before anything is saved.
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);

                // If Parameter or ReportData is missing from the reply, the resulting
                // NullReferenceException falls to the generic catch, which wraps it as a
                // JigCustomException.
                byte[] reportData = resultMsgPack.CommandBlock.Parameter.ReportData;
                JigLogManager.Instance.SetInfoAsync(string.Format("reportData Size:{0}", reportData.Length));

                // A zero-length array is treated as "no report", and nothing is saved.
                if (reportData.Length == 0)
                {
                    // reportデータない場合
                    JigLogManager.Instance.SetInfoAsync("No Crash Report.");
                }
                else
                {
                    // report データを保存、ログに出力
                    CrashReportLog.Instance.Save(reportData);

                }
            }
            catch (JigCustomException)
            {
                ErrorCodeOutput(resultMsgPack);
                // A JigCustomException, such as one from the status judgement, is rethrown
                // unchanged after the error code is recorded.
                throw;
            }
            catch (Exception ex)
            {
                ErrorCodeOutput(resultMsgPack);
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                // Any other failure, including one from parsing or saving, is wrapped so that
                // callers only see JigCustomException.
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Error Output.(Response ErrorCode)
        /// </summary>
        /// <param name="resultMsgPack">Result msgpack.</param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            string hexCode = string.Empty;
            string note = string.Empty;

            // The null-conditional check covers a reply that never parsed. An ErrorCode of 4096
            // gives "0x00001000".
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                hexCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync("SmallDiag Error Code:" + hexCode);
            }

            JigExtensions.SetErrorPrintDetail(hexCode, note);
        }

        #region msgpack class

        /// <summary>
        /// Deserialized from the "parameter" map of the reply. The report arrives as raw bytes
        /// under the key "reportData".
        /// </summary>
        [MessagePackObject(keyAsPropertyName: false)]
        public sealed class ResponseParameter
        {
            /// <summary>
            /// Report Data.
            /// </summary>
            [Key("reportData")]
            public byte[] ReportData { get; set; }
        }

        [MessagePackObject(keyAsPropertyName: false)]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
        }

        [MessagePackObject(keyAsPropertyName: false)]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }
        }

        #endregion
    }
}
