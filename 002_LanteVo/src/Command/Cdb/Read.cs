using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のREAD(10)を実施します。The jobs read a block range only to move
    /// the pickup to it; the data is not looked at.
    /// </summary>
    internal class Read : CdbBase
    {
        /// <summary>
        /// 1ブロックのサイズ（Byte）
        /// </summary>
        private const uint BlockSize = 2048;

        /// <summary>
        /// CDBコマンドを表します。[2]以降はパラメータ設定による変動部分です。
        /// </summary>
        private byte[] command = new byte[] { 0x28, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// SCSI READ(10) (opcode 0x28): bytes 2 to 5 the LBA, bytes 7 and 8 the number of blocks,
        /// both big-endian.
        /// </summary>
        public RequestData GetRequestCdbData(RequestData req)
        {
            try
            {
                Buffer.BlockCopy(req.LogicalBlockAddress, 0, this.command, 2, 4);
                Buffer.BlockCopy(req.TransferLength, 0, this.command, 7, 2);

                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                requestData.AllocationLength = (uint)(req.TransferLength[0] << 8 | req.TransferLength[1]) * BlockSize;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// The blocks read carry no field the jobs use, so an empty response is returned.
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            return new ResponseData();
        }

        /// <summary>
        /// CDB（コマンド記述ブロック）を構成するParameter Listのサブクラスを定義します。
        /// </summary>
        public sealed class RequestData : CdbRequestBase
        {
            /// <summary>
            /// LBA（4バイト、ビッグエンディアン）
            /// </summary>
            public byte[] LogicalBlockAddress { get; set; }

            /// <summary>
            /// 転送ブロック数（2バイト、ビッグエンディアン）
            /// </summary>
            public byte[] TransferLength { get; set; }
        }

        public sealed class ResponseData : CdbResponseData
        {
        }
    }
}
