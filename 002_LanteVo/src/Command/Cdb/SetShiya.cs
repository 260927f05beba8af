/*
 * Sets the SHIYA offset on the drive and reads back the result. GetRequestCdbData writes the two
 * Offset bytes into bytes 2 and 3 of the instance's command array. It takes the allocation length
 * from VuResultResponseData.Length. ExtractResponseCdbData then copies the result out of the
 * answer.
 */
using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）の視野（SHIYA）オフセット設定を実施します。
    /// </summary>
    internal class SetShiya : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。[2]以降はパラメータ設定による変動部分です。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x52, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Vendor FC 52: bytes 2 and 3 the offset, signed big-endian. The drive answers the 2-byte
        /// result.
        /// </summary>
        public RequestData GetRequestCdbData(RequestData req)
        {
            try
            {
                // Offset needs at least two bytes in signed big-endian order; for example, -2 is
                // passed as FF FE. A null or shorter array throws here and the catch wraps it.
                this.command[2] = req.Offset[0];
                this.command[3] = req.Offset[1];

                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                // Taking the length from the result type keeps the request matched to the one
                // field that is read back.
                requestData.AllocationLength = VuResultResponseData.Length;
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
                // The result is the only field copied; any further bytes in resCdbData are
                // ignored.
                Buffer.BlockCopy(resCdbData, responseData.Result.Start, responseData.Result.ResultData, 0, responseData.Result.ResultData.Length);
                return responseData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        public sealed class RequestData : CdbRequestBase
        {
            /// <summary>
            /// オフセット（2バイト、符号付きビッグエンディアン）
            /// </summary>
            public byte[] Offset { get; set; }
        }

        public sealed class ResponseData : CdbResponseData
        {
            /// <summary>
            /// Get-only and created with each response.
            /// </summary>
            public VuResultResponseData Result { get; } = new VuResultResponseData();
        }
    }
}
