/*
 * Builds the vendor command FC 54 that switches the tracking servo, and reads the drive's two-byte
 * result back from the reply. GetRequestCdbData writes the two modes into the instance's command
 * array before handing it on, and ExtractResponseCdbData copies bytes 0 and 1 of the reply into
 * Result.
 */
using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のトラッキングサーボON/OFFを実施します。
    /// </summary>
    internal class TrackServo : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。[2]以降はパラメータ設定による変動部分です。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x54, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Vendor FC 54: byte 2 mode A (servo on/off), byte 3 mode B. The drive answers the
        /// 2-byte result.
        /// </summary>
        public RequestData GetRequestCdbData(RequestData req)
        {
            try
            {
                // The array is an instance field, so the modes stay written there until the next
                // call overwrites them; an enum value outside the defined ones is sent as its raw
                // byte.
                this.command[2] = (byte)req.ModeA;
                this.command[3] = (byte)req.ModeB;

                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                // Tying the length to VuResultResponseData.Length (2) keeps the requested size
                // equal to the bytes ExtractResponseCdbData reads.
                requestData.AllocationLength = (uint)VuResultResponseData.Length;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// CDBコマンドで求められた結果データを戻り値データから抽出します。
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();
                // Result.Start is 0, so the result comes from the reply's first bytes; a null or
                // too-short reply throws and is wrapped below.
                Buffer.BlockCopy(resCdbData, responseData.Result.Start, responseData.Result.ResultData, 0, responseData.Result.ResultData.Length);
                return responseData;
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
            /// OFF 0x00 and ON 0x01 are the only defined values for CDB byte 2.
            /// </summary>
            public enum ModeAType : byte
            {
                OFF = 0x00,
                ON = 0x01,
            }

            /// <summary>
            /// Continuously (0x00) is the only defined value for CDB byte 3.
            /// </summary>
            public enum ModeBType : byte
            {
                /// <summary>
                /// 継続（次の指示まで保持）
                /// </summary>
                Continuously = 0x00,
            }

            public ModeAType ModeA { get; set; }

            public ModeBType ModeB { get; set; }
        }

        public sealed class ResponseData : CdbResponseData
        {
            /// <summary>
            /// Initialised inline, so the copy target exists as soon as a ResponseData is created.
            /// </summary>
            public VuResultResponseData Result { get; } = new VuResultResponseData();
        }
    }
}
