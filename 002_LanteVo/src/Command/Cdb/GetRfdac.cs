/*
 * Reads the RFDAC (BLANK_HYS) setting with the fixed vendor CDB FC 56 and keeps the low and high
 * hysteresis bytes from the 4-byte reply. GetRequestCdbData only builds the request.
 * ExtractResponseCdbData runs afterwards on the bytes the drive returns and copies each byte into
 * its own field object. An error in either step comes back wrapped in JigCustomException.
 */
using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のRFDAC（BLANK_HYS）設定値取得を実施します。
    /// </summary>
    internal class GetRfdac : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x56, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Vendor FC 56. The reply: bytes 0 to 1 the result, byte 2 BLANK_HYS_LOW, byte 3
        /// BLANK_HYS_HIGH.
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
                // Only bytes 2 and 3 are copied. The result word in bytes 0 to 1 is not stored in
                // ResponseData, so callers get just the two hysteresis values.
                Buffer.BlockCopy(resCdbData, responseData.BlankHysLowData.Start, responseData.BlankHysLowData.ResultData, 0, responseData.BlankHysLowData.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.BlankHysHighData.Start, responseData.BlankHysHighData.ResultData, 0, responseData.BlankHysHighData.ResultData.Length);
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
            public BlankHysLowResponseData BlankHysLowData { get; } = new BlankHysLowResponseData();

            public BlankHysHighResponseData BlankHysHighData { get; } = new BlankHysHighResponseData();
        }

        /// <summary>
        /// Start and End are equal, so each field covers a single byte: LOW at offset 2 and HIGH at
        /// offset 3, both within the 4 bytes requested.
        /// </summary>
        internal sealed class BlankHysLowResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (2); } }
            public override int End { get { return (2); } }
        }

        internal sealed class BlankHysHighResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (3); } }
            public override int End { get { return (3); } }
        }
    }
}
