/*
 * Reads the OP temperature with the fixed vendor CDB FC 63. The request asks for 4 bytes, and
 * extraction copies the result word and the temperature word from the reply by each field's Start
 * offset. Either step rethrows any exception as JigCustomException.
 */
using System;
namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のOP温度取得を実施します。
    /// </summary>
    internal class GetTemp : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x63, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public RequestData GetRequestCdbData()
        {
            try
            {
                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                // The reply is the 2-byte result plus the 2-byte temperature.
                requestData.AllocationLength = 4;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// Bytes 0 to 1 hold the result, bytes 2 to 3 the OP temperature (deg., big-endian).
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();
                Buffer.BlockCopy(resCdbData, responseData.ResultData.Start, responseData.ResultData.ResultData, 0, responseData.ResultData.ResultData.Length);
                // The temperature stays as two raw big-endian bytes; for example, 0x00 0x2D
                // decodes to 45 degrees. A reply shorter than 4 bytes makes BlockCopy throw, and
                // the catch wraps that exception.
                Buffer.BlockCopy(resCdbData, responseData.OpTempData.Start, responseData.OpTempData.ResultData, 0, responseData.OpTempData.ResultData.Length);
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
            public VuResultResponseData ResultData { get; } = new VuResultResponseData();

            public OpTempResponseData OpTempData { get; } = new OpTempResponseData();
        }

        /// <summary>
        /// Offsets 2 to 3 follow the two result bytes, so the 4-byte allocation length covers this
        /// field exactly.
        /// </summary>
        internal sealed class OpTempResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (2); } }
            public override int End { get { return (3); } }
        }
    }
}
