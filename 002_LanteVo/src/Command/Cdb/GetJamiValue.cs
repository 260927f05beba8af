/*
 * Reads the JAMI average with the fixed vendor CDB FC 51 and copies the result word and the
 * average word out of the reply. The request asks for 4 bytes, and extraction copies each field by
 * its own Start offset, so the reply must hold at least those 4 bytes. Failures in either step are
 * rethrown as JigCustomException.
 */
using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のJAMI値取得を実施します。
    /// </summary>
    internal class GetJamiValue : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x51, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Vendor FC 51. The reply: bytes 0 to 1 the result, 2 to 3 the JAMI average in tenths of a
        /// percent, big-endian.
        /// </summary>
        public RequestData GetRequestCdbData()
        {
            try
            {
                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                requestData.AllocationLength = 4;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();
                Buffer.BlockCopy(resCdbData, responseData.ResultData.Start, responseData.ResultData.ResultData, 0, responseData.ResultData.ResultData.Length);
                // The average is kept as raw big-endian bytes and decoding is left to the caller.
                // For example, 0x01 0xF4 is 500, which in tenths of a percent is 50.0%.
                Buffer.BlockCopy(resCdbData, responseData.JamiAverage.Start, responseData.JamiAverage.ResultData, 0, responseData.JamiAverage.ResultData.Length);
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

            public JamiAverageResponseData JamiAverage { get; } = new JamiAverageResponseData();
        }

        /// <summary>
        /// Start 2 and End 3 place the average right after the two result bytes, so it fits inside
        /// the 4-byte allocation length.
        /// </summary>
        internal sealed class JamiAverageResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (2); } }
            public override int End { get { return (3); } }
        }
    }
}
