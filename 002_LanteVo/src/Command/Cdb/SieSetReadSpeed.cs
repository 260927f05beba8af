using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）の読み込み速度設定を実施します。
    /// </summary>
    internal class SieSetReadSpeed : CdbBase
    {
        /// <summary>
        /// 回転制御（SpeedType）
        /// </summary>
        public enum RotationCtrl : byte
        {
            RotationCtrlClv = 0x00,
        }

        /// <summary>
        /// CDBコマンドを表します。[2]以降はパラメータ設定による変動部分です。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x50, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Vendor FC 50: byte 2 the speed type (rotation control), bytes 3 and 4 the speed,
        /// big-endian. The drive answers the 2-byte result.
        /// </summary>
        public RequestData GetRequestCdbData(RequestData req)
        {
            try
            {
                this.command[2] = req.SpeedType;
                this.command[3] = req.Speed[0];
                this.command[4] = req.Speed[1];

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
        /// The result is not looked at: an empty response is returned.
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
            public byte SpeedType { get; set; }

            /// <summary>
            /// 速度（2バイト、ビッグエンディアン）
            /// </summary>
            public byte[] Speed { get; set; }
        }

        public sealed class ResponseData : CdbResponseData
        {
        }
    }
}
