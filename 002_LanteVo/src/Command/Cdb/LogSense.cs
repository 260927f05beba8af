using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のLOG SENSE（SPC 0x4D）を実施します。
    /// </summary>
    internal class LogSense : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。[2]はPC=01（累積値）とページコード、[7]-[8]はアロケーション長です。
        /// </summary>
        private byte[] command = new byte[] { 0x4d, 0x00, 0x40, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// ドライブログページ（ベンダー固有）
        /// </summary>
        public byte LogPageCode => 0x30;

        /// <summary>
        /// エラーログページ（ベンダー固有）
        /// </summary>
        public byte ErrorLogPageCode => 0x31;

        /// <summary>
        /// Byte 2 takes the page code under PC = 01, bytes 7 and 8 the two LogDataSize bytes.
        /// </summary>
        public RequestData GetRequestCdbData(RequestData req)
        {
            try
            {
                this.command[2] = (byte)(0x40 | (req.PageCode & 0x3f));
                this.command[7] = req.LogDataSize[0];
                this.command[8] = req.LogDataSize[1];
                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                requestData.AllocationLength = (uint)(req.LogDataSize[0] << 8 | req.LogDataSize[1]);
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// The log page goes to the sense log files as it came; no field is taken from it.
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            return new ResponseData();
        }

        public sealed class RequestData : CdbRequestBase
        {
            /// <summary>
            /// ページコード
            /// </summary>
            public byte PageCode { get; set; }

            /// <summary>
            /// アロケーション長（2 byte, big-endian）
            /// </summary>
            public byte[] LogDataSize { get; set; }
        }

        public sealed class ResponseData : CdbResponseData
        {
        }
    }
}
