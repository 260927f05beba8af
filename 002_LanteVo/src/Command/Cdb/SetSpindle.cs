using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のスピンドル回転設定を実施します。
    /// </summary>
    internal class SetSpindle : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。[2]以降はパラメータ設定による変動部分です。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x53, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Vendor FC 53: byte 2 the switch (1 fixed CAV rotation, 4 back to the drive's own
        /// rotation), bytes 3 and 4 the rotation count in rpm, big-endian. The drive answers the 2-byte result.
        /// </summary>
        public RequestData GetRequestCdbData(RequestData req)
        {
            try
            {
                this.command[2] = req.Sw;
                this.command[3] = req.Rpm[0];
                this.command[4] = req.Rpm[1];

                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                requestData.AllocationLength = VuResultResponseData.Length;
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
            /// <summary>
            /// スイッチ
            /// </summary>
            public byte Sw { get; set; }

            /// <summary>
            /// 回転数[rpm]（2バイト、ビッグエンディアン）
            /// </summary>
            public byte[] Rpm { get; set; }
        }
    }
}
