using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）の起動時間取得を実施します: how long the drive took from the last load
    /// to ready.
    /// </summary>
    internal class GetStartupTime : CdbBase
    {
        /// <summary>Reply bytes: result (2) and startup time data (8).</summary>
        private const int AllocationLength = 10;

        /// <summary>
        /// CDBコマンドを表します。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x22, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public GetStartupTime()
        {
        }

        public RequestData GetRequestCdbData()
        {
            try
            {
                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                requestData.AllocationLength = AllocationLength;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// Bytes 0 to 1 hold the result, 2 to 9 the startup time data: its bytes 0 to 3 are reserved,
        /// 4 to 7 the startup time in ms (big-endian).
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();
                Buffer.BlockCopy(resCdbData, responseData.StartupTimeData.Start, responseData.StartupTimeData.ResultData, 0, responseData.StartupTimeData.ResultData.Length);
                return responseData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        public sealed class RequestData : CdbRequestBase
        {
        }

        public sealed class ResponseData : CdbResponseData
        {
            public ResponseData()
            {
                this.StartupTimeData = new StartupTimeResponseData();
            }

            public StartupTimeResponseData StartupTimeData { get; set; }
        }

        internal sealed class StartupTimeResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (2); } }
            public override int End { get { return (9); } }
        }
    }
}
