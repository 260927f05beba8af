/*
 * Issues a standard INQUIRY and pulls two text ranges from its reply: the identification block at
 * bytes 8 to 35 and a firmware version string at bytes 36 to 55. The caller picks the allocation
 * length, which is written into CDB byte 4 and also stored on the request. Because command is an
 * instance field, byte 4 keeps the last value set, and each call overwrites it. Exceptions are
 * wrapped in JigCustomException.
 */
using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のINQUIRY（SPC 0x12）を実施します。
    /// </summary>
    internal class Inquiry : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。[4]はパラメータ設定による変動部分です。
        /// </summary>
        private byte[] command = new byte[] { 0x12, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Byte 4 is the allocation length: the drive returns that many bytes of inquiry data at most.
        /// </summary>
        public RequestData GetRequestCdbData(byte allocationLength)
        {
            try
            {
                // A byte caps the length at 255. Extraction reads up to byte 55, so asking for
                // fewer than 56 bytes cannot supply the whole firmware field.
                this.command[4] = allocationLength;
                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                requestData.AllocationLength = allocationLength;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// Standard inquiry data: bytes 8 to 35 hold vendor, product and revision (ASCII), bytes 36
        /// to 55 the vendor-specific firmware version (ASCII).
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();
                Buffer.BlockCopy(resCdbData, responseData.InquiryData.Start, responseData.InquiryData.ResultData, 0, responseData.InquiryData.ResultData.Length);
                // BlockCopy throws when resCdbData ends before the firmware range does, and the
                // catch rethrows that as JigCustomException.
                Buffer.BlockCopy(resCdbData, responseData.FwVersionData.Start, responseData.FwVersionData.ResultData, 0, responseData.FwVersionData.ResultData.Length);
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
                this.InquiryData = new InquiryResponseData();
                this.FwVersionData = new FwVersionResponseData();
            }

            public InquiryResponseData InquiryData { get; set; }

            public FwVersionResponseData FwVersionData { get; set; }
        }

        internal sealed class InquiryResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (8); } }
            public override int End { get { return (35); } }
        }
        /// <summary>
        /// Start 36 and End 55 give a 20-byte range, directly after the 28 bytes of
        /// InquiryResponseData (8 to 35).
        /// </summary>
        internal sealed class FwVersionResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (36); } }
            public override int End { get { return (55); } }
        }
    }
}
