using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のREAD DISC INFORMATION（MMC 0x51）を実施します。Byte 2 of the reply
    /// holds the erasable bit, the state of the last session and the disc status.
    /// </summary>
    internal class ReadDiscInformation : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。[1] data type 0 (standard disc information), [7]-[8] allocation length.
        /// </summary>
        private byte[] command = new byte[] { 0x51, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public ReadDiscInformation()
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
