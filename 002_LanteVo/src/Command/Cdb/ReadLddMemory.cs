/*
 * Builds the request that reads the drive's LDD memory and splits the drive's answer into its
 * fields. GetRequestCdbData wraps the fixed twelve-byte command in a DataIn request with an
 * allocation length of 68. After the caller has sent the request, ExtractResponseCdbData copies
 * four fields out of the returned buffer by the offsets each nested field class gives: the result,
 * the error code, the write count and the 64 bytes of OP data. A failure in either step is
 * rethrown as JigCustomException.
 */
using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のLDDメモリ読出しを実施します（ベンダーコマンド FC 12）。
    /// </summary>
    internal class ReadLddMemory : CdbBase
    {
        /// <summary>
        /// Nothing in the class writes to this array, so every request carries the same twelve
        /// bytes.
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x12, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public ReadLddMemory()
        {

        }

        public RequestData GetRequestCdbData()
        {
            try
            {
                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                // 68 bytes reach offset 67, the last byte of OpDataResponseData (4 + 64 - 1), so a
                // full answer covers every field that ExtractResponseCdbData copies.
                requestData.AllocationLength = 68;
                return requestData;
            }
            catch (Exception ex)
            {
                // Any exception from building the request, whatever its type, is rethrown with the
                // original passed to JigCustomException.
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();
                // Each copy starts at the field's Start offset and takes as many bytes as its
                // ResultData array holds. A buffer shorter than that makes BlockCopy throw
                // ArgumentException, and a null buffer makes it throw ArgumentNullException; the
                // catch wraps both.
                Buffer.BlockCopy(resCdbData, responseData.ResultData.Start, responseData.ResultData.ResultData, 0, responseData.ResultData.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.ErrorCodeData.Start, responseData.ErrorCodeData.ResultData, 0, responseData.ErrorCodeData.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.LddMemoryWriteCountData.Start, responseData.LddMemoryWriteCountData.ResultData, 0, responseData.LddMemoryWriteCountData.ResultData.Length);
                // OP data runs from offset 4 to offset 67, which is 64 bytes.
                Buffer.BlockCopy(resCdbData, responseData.OpDataData.Start, responseData.OpDataData.ResultData, 0, responseData.OpDataData.ResultData.Length);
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
            /// Creates every field holder up front so ExtractResponseCdbData can copy straight into
            /// them.
            /// </summary>
            public ResponseData()
            {
                this.ResultData = new VuResultResponseData();
                this.ErrorCodeData = new ErrorCodeResponseData();
                this.LddMemoryWriteCountData = new LddMemoryWriteCountResponseData();
                this.OpDataData = new OpDataResponseData();
            }

            public VuResultResponseData ResultData { get; set; }

            public ErrorCodeResponseData ErrorCodeData { get; set; }

            public LddMemoryWriteCountResponseData LddMemoryWriteCountData { get; set; }

            /// <summary>OPデータ（0x40バイト: OPシリアル8バイト、OPID、…、チェックサム2バイト）</summary>
            public OpDataResponseData OpDataData { get; set; }
        }

        /// <summary>
        /// A single byte at offset 2; End equals Start.
        /// </summary>
        internal sealed class ErrorCodeResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (2); } }
            public override int End { get { return (2); } }
        }
        /// <summary>
        /// A single byte at offset 3, directly after the error code.
        /// </summary>
        internal sealed class LddMemoryWriteCountResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (3); } }
            public override int End { get { return (3); } }
        }
        internal sealed class OpDataResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (4); } }
            public override int End { get { return (67); } }
        }
    }
}
