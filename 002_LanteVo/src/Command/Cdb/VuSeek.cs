using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のVUシーク（指定PSN/MSFへのシーク）を実施します。
    /// </summary>
    internal class VuSeek : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。[2]以降はパラメータ設定による変動部分です。
        /// [2] Speed, [3] Pause, [4]-[7] PSN/MSF (big-endian).
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x40, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>シーク後にポーズしない</summary>
        public byte PauseOff
        {
            get { return (0x00); }
        }

        /// <summary>シーク後にポーズする</summary>
        public byte PauseOn
        {
            get { return (0x01); }
        }

        /// <summary>
        /// Builds the seek: the drive answers the 2-byte result; a seek outside the disc ends with CHECK CONDITION.
        /// </summary>
        public RequestData GetRequestCdbData(RequestData req)
        {
            try
            {
                this.command[2] = req.Speed;
                this.command[3] = req.Pause;
                Buffer.BlockCopy(req.PsnMsf, 0, this.command, 4, 4);

                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                requestData.AllocationLength = 2;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// No caller reads the result of the seek: an empty response.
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
            /// <summary>シーク速度</summary>
            public byte Speed { get; set; }

            /// <summary>PauseOff / PauseOn</summary>
            public byte Pause { get; set; }

            /// <summary>シーク先PSN/MSF（4バイト）</summary>
            public byte[] PsnMsf { get; set; }
        }

        public sealed class ResponseData : CdbResponseData
        {
        }
    }
}
