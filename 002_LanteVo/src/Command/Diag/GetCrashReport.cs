/*
 * Requests the device's crash report and saves it when one is returned. DiagBase calls
 * CreateRequestData and JudgeResponseData through the overridden delegate properties. The reply is
 * decoded and its status judged by the base class. The reportData bytes are then either logged as
 * absent (length zero) or passed to CrashReportLog for saving. On failure the device error code is
 * logged, then a JigCustomException is rethrown unchanged or any other exception is wrapped in
 * one.
 */
namespace LanteVo.Command.Diag
{
    using LanteVo.Common;
    using static LanteVo.Common.JigJsonDiag;
    using static LanteVo.Common.JigStoreCmdResponse;
    using LanteVo.Common.Log;
    using MessagePack;
    using MessagePack.Resolvers;
    using System;

    internal class GetCrashReport : DiagBase
    {
        public GetCrashReport(DiagCommand diagCommand) : base(diagCommand)
        {
        }

        protected override RequestDataSetDelegate RequestDataSet
        {
            get
            {
                return new RequestDataSetDelegate(this.CreateRequestData);
            }
        }

        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get
            {
                return new ResponseDataSetDelegate(this.JudgeResponseData);
            }
        }

        private byte[] CreateRequestData(RequestData requestData)
        {
            string name = base.GetType().Name;
            RequestMsgPackCmdBlock request = new RequestMsgPackCmdBlock
            {
                Command = name,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion)
            };
            return MessagePackSerializer.Serialize<RequestMessagePackData<RequestMsgPackCmdBlock>>(base.CreateMessagePack<RequestMsgPackCmdBlock>(request), ContractlessStandardResolverAllowPrivate.Instance);
        }

        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            string errorCode = string.Empty;
            string errorDetail = string.Empty;
            // The null-conditional makes a missing command block, as after a failed decode,
            // compare as not equal to true, so the code logging is skipped.
            if (resultMsgPack.CommandBlock?.ErrorCode.HasValue == true)
            {
                errorCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:" + errorCode);
            }
            JigExtensions.SetErrorPrintDetail(errorCode, errorDetail);
        }

        private void JudgeResponseData(byte[] msgPack, ResponseData responseData)
        {
            ResponseMessagePackData<ResponseMsgPackCmdBlock> data = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                // The response types use [Key] string names, so the block's parameter map must
                // hold a reportData entry for ReportData to be filled.
                data = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, StandardResolverAllowPrivate.Instance);
                base.JudgeDiagCommandResponseStatus(data.CommandBlock, responseData.Judge);
                // If parameter or reportData is absent, the dereference here throws, and the
                // general catch below logs it as a parse failure and wraps it.
                byte[] reportData = data.CommandBlock.Parameter.ReportData;
                JigLogManager.Instance.SetInfoAsync(string.Format("reportData Size:{0}", reportData.Length));
                // Zero length means the device had no report to give; nothing is saved in that
                // case, only an info line is logged.
                if (reportData.Length == 0)
                {
                    JigLogManager.Instance.SetInfoAsync("No Crash Report.");
                }
                else
                {
                    CrashReportLog.Instance.Save(reportData);
                }
            }
            catch (JigCustomException)
            {
                this.ErrorCodeOutput(data);
                throw;
            }
            catch (Exception exception)
            {
                this.ErrorCodeOutput(data);
                // This logs the full exception text, stack trace included, then wraps it so
                // callers only see a JigCustomException.
                JigLogManager.Instance.SetErrorAsync(exception.ToString() + " / Can not parse.");
                throw new JigCustomException(exception);
            }
        }

        [MessagePackObject(false)]
        public sealed class ResponseParameter
        {
            [Key("reportData")]
            public byte[] ReportData { get; set; }
        }

        [MessagePackObject(false)]
        protected sealed class RequestMsgPackCmdBlock : DiagBase.RequestCommandBlock
        {
        }

        [MessagePackObject(false)]
        protected sealed class ResponseMsgPackCmdBlock : DiagBase.ResponseCommandBlock
        {
            [Key("parameter")]
            public GetCrashReport.ResponseParameter Parameter { get; set; }
        }
    }
}
