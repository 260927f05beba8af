/*
 * Sends the fixed vendor FC 55 command, which takes no parameters, and picks the result word and
 * the eccentricity word out of its 4-byte reply. Nothing is ever written into the command array,
 * so every request sends the same bytes. ExtractResponseCdbData reads each field from its own
 * Start offset into that field's buffer.
 */
using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）の偏芯量測定を実施します。
    /// </summary>
    internal class MeasureEccentricity : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x55, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Vendor FC 55. The reply: bytes 0 to 1 the result, 2 to 3 the eccentricity in um,
        /// big-endian.
        /// </summary>
        public RequestData GetRequestCdbData()
        {
            try
            {
                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                // Four bytes cover the 2-byte result and the 2-byte value that ends at byte 3.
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
                // A reply shorter than the field being copied makes the copy throw, and the catch
                // rethrows it as a JigCustomException.
                Buffer.BlockCopy(resCdbData, responseData.MesurementResultData.Start, responseData.MesurementResultData.ResultData, 0, responseData.MesurementResultData.ResultData.Length);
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
            /// Both properties are get-only and created with the object, so their buffers exist
            /// before ExtractResponseCdbData copies into them.
            /// </summary>
            public VuResultResponseData ResultData { get; } = new VuResultResponseData();

            public MesurementResultResponseData MesurementResultData { get; } = new MesurementResultResponseData();
        }

        internal sealed class MesurementResultResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (2); } }
            public override int End { get { return (3); } }
        }
    }
}
