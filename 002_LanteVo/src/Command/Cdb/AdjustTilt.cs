/*
 * Builds the vendor FC 32 tilt-adjust request from a mode and a PSN, and splits the drive's
 * six-byte reply into a result field and a four-byte tilt field. GetRequestCdbData writes the
 * parameters into the shared command array. CreateRequestCdbData then gives the request a clone of
 * that array, so later calls do not change a request already returned. ExtractResponseCdbData
 * copies raw bytes only, and the caller turns the tilt bytes into a number.
 */
using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のチルト調整を実施します。
    /// </summary>
    internal class AdjustTilt : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。[2]以降はパラメータ設定による変動部分です。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x32, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Vendor FC 32: byte 2 the mode, bytes 3 to 6 the PSN, high byte first.
        /// </summary>
        public RequestData GetRequestCdbData(RequestData req)
        {
            try
            {
                this.command[2] = (byte)req.Mode;
                // Right shifts split the PSN into four bytes, high byte first, so 0x00012345 gives
                // 00 01 23 45. A negative PSN keeps its two's-complement bytes, so -1 gives FF FF
                // FF FF.
                this.command[3] = (byte)(req.Psn >> 24);
                this.command[4] = (byte)(req.Psn >> 16);
                this.command[5] = (byte)(req.Psn >> 8);
                this.command[6] = (byte)req.Psn;

                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                // Six bytes: two of result and four of tilt, which matches the end offset 5 of
                // TiltResponseData.
                requestData.AllocationLength = 6;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// Bytes 0 to 1 hold the result, bytes 2 to 5 the tilt found, a signed value high byte
        /// first.
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();
                Buffer.BlockCopy(resCdbData, responseData.ResultData.Start, responseData.ResultData.ResultData, 0, responseData.ResultData.ResultData.Length);
                // The reply must be at least six bytes long. A shorter one makes BlockCopy throw,
                // and the caller sees that as JigCustomException.
                Buffer.BlockCopy(resCdbData, responseData.ResultTilt.Start, responseData.ResultTilt.ResultData, 0, responseData.ResultTilt.ResultData.Length);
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
            /// 調整モード
            /// </summary>
            public enum ModeT : byte
            {
                ModePJitterTrackServoOn = 0x01,
            }

            /// <summary>
            /// 調整モード
            /// </summary>
            public ModeT Mode { get; set; }

            /// <summary>
            /// 調整位置PSN
            /// </summary>
            public int Psn { get; set; }
        }

        public sealed class ResponseData : CdbResponseData
        {
            public VuResultResponseData ResultData { get; set; } = new VuResultResponseData();

            public TiltResponseData ResultTilt { get; set; } = new TiltResponseData();
        }

        internal sealed class TiltResponseData : CdbResultResponseBase
        {
            /// <summary>
            /// Offsets 2 to 5 inclusive give a four-byte ResultData.
            /// </summary>
            public override int Start { get { return (2); } }
            public override int End { get { return (5); } }
        }
    }
}
