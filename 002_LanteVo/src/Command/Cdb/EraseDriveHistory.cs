/*
 * Builds the fixed vendor FC 04 request that erases the drive history and asks for four bytes
 * back, then keeps only the error-code field of the reply. Nothing writes into the command array,
 * so every request carries the same bytes.
 */
using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のドライブ履歴消去を実施します。
    /// </summary>
    internal class EraseDriveHistory : CdbBase
    {
        private byte[] command = new byte[] { 0xfc, 0x04, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public RequestData GetRequestCdbData()
        {
            try
            {
                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                // Four bytes, because the reply runs up to the error code in bytes 2 to 3.
                requestData.AllocationLength = 4;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// Bytes 2 to 3: error code.
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();
                // Bytes 0 to 1 of the reply are not kept in any field. A reply shorter than the
                // error-code field's range makes BlockCopy throw.
                Buffer.BlockCopy(resCdbData, responseData.ErrorCodeData.Start, responseData.ErrorCodeData.ResultData, 0, responseData.ErrorCodeData.ResultData.Length);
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
                this.ErrorCodeData = new VuErrorCodeResponseData();
            }

            public VuErrorCodeResponseData ErrorCodeData { get; set; }
        }
    }
}
