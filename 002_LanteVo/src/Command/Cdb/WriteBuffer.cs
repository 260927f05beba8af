using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のWRITE BUFFERを実施します（SCSI WRITE BUFFER(10), opcode 0x3B）。
    /// </summary>
    internal class WriteBuffer : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。[1]以降はパラメータ設定による変動部分です。
        /// [1] MODE, [2] BUFFER ID, [3-5] BUFFER OFFSET, [6-8] PARAMETER LIST LENGTH, [9] CONTROL
        /// </summary>
        private byte[] command = new byte[] { 0x3b, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>MODE（V-EEPROMの書込みは 0x02: Data）</summary>
        public enum Mode : uint
        {
            WriteEeprom = 0x02,
        }

        /// <summary>BUFFER ID</summary>
        public enum BufferId : uint
        {
            Eeprom = 0x80,
        }

        public WriteBuffer()
        {

        }

        /// <summary>
        /// Builds the CDB: BufferOffset and ParameterLen are 3 bytes each, high byte first. The
        /// TransferData goes to the drive in the data-out phase.
        /// </summary>
        public RequestData GetRequestCdbData(RequestData req)
        {
            try
            {
                this.command[1] = (byte)(req.Mode & 0x1F);
                this.command[2] = (byte)req.BufferId;
                Buffer.BlockCopy(req.BufferOffset, 0, this.command, 3, 3);
                Buffer.BlockCopy(req.ParameterLen, 0, this.command, 6, 3);

                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataOut);
                requestData.AllocationLength = (uint)(req.ParameterLen[0] << 16 | req.ParameterLen[1] << 8 | req.ParameterLen[2]);
                requestData.TransferData = req.TransferData;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// CDB（コマンド記述ブロック）を構成するParameter Listのサブクラスを定義します。
        /// </summary>
        public sealed class RequestData : CdbRequestBase
        {
            public uint Mode { get; set; }

            public uint BufferId { get; set; }

            /// <summary>BUFFER OFFSET（3バイト）</summary>
            public byte[] BufferOffset { get; set; }

            /// <summary>PARAMETER LIST LENGTH（3バイト）</summary>
            public byte[] ParameterLen { get; set; }
        }
    }
}
