using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のGET CONFIGURATION（MMC 0x46）を実施します。The reply starts with the
    /// feature header: bytes 0 to 3 data length, 6 to 7 the current profile.
    /// </summary>
    internal class GetConfiguration : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。[1] RT 0 (all features), [2]-[3] starting feature 0,
        /// [7]-[8] allocation length.
        /// </summary>
        private byte[] command = new byte[] { 0x46, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public GetConfiguration()
        {
        }

        public RequestData GetRequestCdbData(RequestData req)
        {
            try
            {
                this.command[7] = req.AllocationLen[0];
                this.command[8] = req.AllocationLen[1];

                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                requestData.AllocationLength = (uint)(req.AllocationLen[0] << 8 | req.AllocationLen[1]);
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        public sealed class RequestData : CdbRequestBase
        {
            /// <summary>Allocation length (2 bytes, big-endian)</summary>
            public byte[] AllocationLen { get; set; }
        }
    }
}
