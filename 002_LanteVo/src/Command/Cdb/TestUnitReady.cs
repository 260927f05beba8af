using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のTEST UNIT READY（SPC 0x00）を実施します。
    /// The answer is the status and sense only.
    /// </summary>
    internal class TestUnitReady : CdbBase
    {
        private byte[] command = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public RequestData GetRequestCdbData()
        {
            try
            {
                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, NonData);
                requestData.AllocationLength = 0;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// The reply carries no data, so the input is ignored.
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            return new ResponseData();
        }

        public sealed class RequestData : CdbRequestBase
        {
        }

        public sealed class ResponseData : CdbResponseData
        {
        }
    }
}
