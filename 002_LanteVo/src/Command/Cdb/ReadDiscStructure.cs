using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のREAD DISC STRUCTURE（MMC 0xAD）を実施します。The reply is a 4-byte
    /// header and the structure: for format 0, the DVD physical format information or the BD disc
    /// information.
    /// </summary>
    internal class ReadDiscStructure : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。[1] media type, [2]-[5] address, [6] layer, [7] format code,
        /// [8]-[9] allocation length, [10]-[11] flags (AGID, control).
        /// </summary>
        private byte[] command = new byte[] { 0xad, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public ReadDiscStructure()
        {
        }

        public RequestData GetRequestCdbData(RequestData req)
        {
            try
            {
                this.command[1] = req.MediaType;
                Buffer.BlockCopy(req.Address, 0, this.command, 2, 4);
                this.command[6] = req.LayerNumber;
                this.command[7] = req.FormatCode;
                this.command[8] = req.AllocationLen[0];
                this.command[9] = req.AllocationLen[1];
                this.command[10] = req.Flags[0];
                this.command[11] = req.Flags[1];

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
            /// <summary>Media type (0x00: DVD, 0x01: BD)</summary>
            public byte MediaType { get; set; }

            /// <summary>Address (4 bytes)</summary>
            public byte[] Address { get; set; }

            public byte LayerNumber { get; set; }

            public byte FormatCode { get; set; }

            /// <summary>Allocation length (2 bytes, big-endian)</summary>
            public byte[] AllocationLen { get; set; }

            /// <summary>CDB bytes 10 (AGID) and 11 (control)</summary>
            public byte[] Flags { get; set; }
        }
    }
}
