/*
 * Runs the drive's SDRAM test and unpacks its report. GetRequestCdbData sends the fixed command as
 * a DataIn request for 16 bytes. ExtractResponseCdbData copies four fields into their holders as
 * raw bytes: the result byte, the total error count, the first error address and the data read
 * there. Converting the big-endian values is left to the caller. Errors in either step are
 * rethrown as JigCustomException.
 */
using System;
namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のSDRAMテストを実施します。
    /// </summary>
    internal class SdramTest : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x62, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public RequestData GetRequestCdbData()
        {
            try
            {
                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                // 16 bytes take in offsets 0 to 12, where FirstErrorDataResponseData ends, with
                // three bytes to spare.
                requestData.AllocationLength = 16;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// Byte 0 holds the test result (00h no error, 01h failure), then the total error count,
        /// the first error's address and the data read there, four bytes each, big-endian.
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();
                // The result here is the one-byte ResultResponseData at offset 0, not the
                // VuResultResponseData that the other commands use.
                Buffer.BlockCopy(resCdbData, responseData.ResultData.Start, responseData.ResultData.ResultData, 0, responseData.ResultData.ResultData.Length);
                // Bytes are copied as received, with no byte-order conversion, so a count of 3
                // arrives in TotalErrorNumData as 00 00 00 03.
                Buffer.BlockCopy(resCdbData, responseData.TotalErrorNumData.Start, responseData.TotalErrorNumData.ResultData, 0, responseData.TotalErrorNumData.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.FirstErrorAddressData.Start, responseData.FirstErrorAddressData.ResultData, 0, responseData.FirstErrorAddressData.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.FirstErrorDataData.Start, responseData.FirstErrorDataData.ResultData, 0, responseData.FirstErrorDataData.ResultData.Length);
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
            /// All four holders are get-only and created with each ResponseData, so
            /// ExtractResponseCdbData can copy into them without setup.
            /// </summary>
            public ResultResponseData ResultData { get; } = new ResultResponseData();

            public TotalErrorNumResponseData TotalErrorNumData { get; } = new TotalErrorNumResponseData();

            public FirstErrorAddressResponseData FirstErrorAddressData { get; } = new FirstErrorAddressResponseData();

            public FirstErrorDataResponseData FirstErrorDataData { get; } = new FirstErrorDataResponseData();
        }

        /// <summary>
        /// A single byte at offset 0.
        /// </summary>
        internal sealed class ResultResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (0); } }
            public override int End { get { return (0); } }
        }
        /// <summary>
        /// Four bytes, offsets 1 to 4.
        /// </summary>
        internal sealed class TotalErrorNumResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (1); } }
            public override int End { get { return (4); } }
        }
        /// <summary>
        /// Four bytes, offsets 5 to 8, directly after the error count.
        /// </summary>
        internal sealed class FirstErrorAddressResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (5); } }
            public override int End { get { return (8); } }
        }
        /// <summary>
        /// Four bytes, offsets 9 to 12, the last field read.
        /// </summary>
        internal sealed class FirstErrorDataResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (9); } }
            public override int End { get { return (12); } }
        }
    }
}
