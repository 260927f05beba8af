/*
 * Asks the drive to write its firmware product version, and reads back the error code and the
 * version. The request carries no parameters and asks for 8 bytes. ExtractResponseCdbData copies
 * only the error code and the two version bytes out of the answer.
 */
using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のFW製品バージョン書き込みを実施します。
    /// The drive writes the product version of its firmware and answers it.
    /// </summary>
    internal class SetProductVersion : CdbBase
    {
        /// <summary>
        /// Nothing in the class writes to this array, so every request is identical.
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x02, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public RequestData GetRequestCdbData()
        {
            try
            {
                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                // 8 bytes cover offsets 0 to 7, past offset 5 where the version ends.
                requestData.AllocationLength = 8;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// Bytes 2 to 3: error code; bytes 4 to 5: the product version written.
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();
                // The response has no result field; only the error code and the version are kept.
                Buffer.BlockCopy(resCdbData, responseData.ErrorCode.Start, responseData.ErrorCode.ResultData, 0, responseData.ErrorCode.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.FwProductVersion.Start, responseData.FwProductVersion.ResultData, 0, responseData.FwProductVersion.ResultData.Length);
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
            /// <summary>
            /// The constructor creates both holders so the copies in ExtractResponseCdbData have
            /// targets.
            /// </summary>
            public ResponseData()
            {
                this.ErrorCode = new VuErrorCodeResponseData();
                this.FwProductVersion = new FwProductVersionResponseData();
            }

            public VuErrorCodeResponseData ErrorCode { get; set; }

            public FwProductVersionResponseData FwProductVersion { get; set; }
        }

        internal sealed class FwProductVersionResponseData : CdbResultResponseBase
        {
            /// <summary>
            /// Two bytes at offsets 4 and 5, copied as received with no byte-order conversion.
            /// </summary>
            public override int Start { get { return (4); } }
            public override int End { get { return (5); } }
        }
    }
}
