using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のアクセス時間取得を実施します。
    /// </summary>
    internal class GetAccessTime : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x3a, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Vendor FC 3A with no parameters: how the last access went.
        /// </summary>
        public RequestData GetRequestCdbData()
        {
            try
            {
                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                requestData.AllocationLength = 3;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// Bytes 0 to 1 hold the result; byte 2 the number of decelerations of the last access (0
        /// for a normal access).
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();
                Buffer.BlockCopy(resCdbData, responseData.DecelerationData.Start, responseData.DecelerationData.ResultData, 0, responseData.DecelerationData.ResultData.Length);
                return responseData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// CDB（コマンド記述ブロック）を構成するParameter Listのサブクラスを定義します。
        /// </summary>
        public sealed class RequestData : CdbRequestBase
        {
        }

        public sealed class ResponseData : CdbResponseData
        {
            public DecelerationResponseData DecelerationData { get; set; } = new DecelerationResponseData();
        }

        internal sealed class DecelerationResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (2); } }
            public override int End { get { return (2); } }
        }
    }
}
