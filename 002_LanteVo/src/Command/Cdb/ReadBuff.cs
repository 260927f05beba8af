using System;
using System.Linq;
using LanteVo.Common;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のREAD BUFFERを実施します（SCSI READ BUFFER(10), opcode 0x3C）。
    /// </summary>
    internal class ReadBuff : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。[1]以降はパラメータ設定による変動部分です。
        /// [1] MODE, [2] BUFFER ID, [3-5] BUFFER OFFSET, [6-8] ALLOCATION LENGTH, [9] CONTROL
        /// </summary>
        private byte[] command = new byte[] { 0x3c, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>MODE（V-EEPROMの読出しは 0x02: Data）</summary>
        public enum Mode : uint
        {
            ReadEeprom = 0x02,
        }

        /// <summary>BUFFER ID</summary>
        public enum BufferId : uint
        {
            Eeprom = 0x80,
        }

        public ReadBuff()
        {

        }

        /// <summary>
        /// Builds the CDB: BufferOffset and AllocationLen are 3 bytes each, high byte first.
        /// </summary>
        public RequestData GetRequestCdbData(RequestData req)
        {
            try
            {
                this.command[1] = (byte)(req.Mode & 0x1F);
                this.command[2] = (byte)req.BufferId;
                Buffer.BlockCopy(req.BufferOffset, 0, this.command, 3, 3);
                Buffer.BlockCopy(req.AllocationLen, 0, this.command, 6, 3);

                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                requestData.AllocationLength = (uint)(req.AllocationLen[0] << 16 | req.AllocationLen[1] << 8 | req.AllocationLen[2]);
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// The whole reply is the buffer data.
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();
                responseData.TransferData = new byte[resCdbData.Length];
                Buffer.BlockCopy(resCdbData, 0, responseData.TransferData, 0, resCdbData.Length);
                return responseData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// V-EEPROMのチェックサムを確認します. The last two bytes hold the one's complement of the
        /// 16-bit sum of every byte before them, high byte first (the rule of the OP data block).
        /// A mismatch throws.
        /// </summary>
        public ushort CurrentCheckSum(ResponseData res)
        {
            var data = res.TransferData;
            ushort sum = 0;
            for (int i = 0; i < data.Length - 2; i++)
            {
                sum += data[i];
            }
            var checkSum = (ushort)~(data[data.Length - 2] << 8 | data[data.Length - 1]);
            var msg = $"V-EEPROM 0x0000~{data.Length - 3:X4} DataSum : {sum:X4} / {data.Length - 2:X4}~{data.Length - 1:X4} CheckSum : {checkSum:X4}";
            if (sum != checkSum)
            {
                JigLogManager.Instance.SetErrorAsync("NG " + msg);
                throw new FormatException("NG " + msg);
            }
            JigLogManager.Instance.SetInfoAsync("OK " + msg);
            return sum;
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

            /// <summary>ALLOCATION LENGTH（3バイト）</summary>
            public byte[] AllocationLen { get; set; }
        }

        public sealed class ResponseData : CdbResponseData
        {
            /// <summary>読み出したバッファデータ</summary>
            public byte[] TransferData { get; set; }
        }
    }
}
