using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のFB/SA調整を実施します。
    /// </summary>
    internal class AdjustFbSa : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。[2]以降はパラメータ設定による変動部分です。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x31, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Vendor FC 31: byte 2 the mode, byte 3 the FB offset, byte 4 the SA offset, bytes 5 to 8
        /// the PSN, high byte first (0: where the pickup is).
        /// </summary>
        public RequestData GetRequestCdbData(RequestData req)
        {
            try
            {
                this.command[2] = (byte)req.Mode;
                this.command[3] = req.FbOffset;
                this.command[4] = req.SaOffset;
                this.command[5] = (byte)(req.Psn >> 24);
                this.command[6] = (byte)(req.Psn >> 16);
                this.command[7] = (byte)(req.Psn >> 8);
                this.command[8] = (byte)req.Psn;

                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                requestData.AllocationLength = 5;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// Bytes 0 to 1 hold the result, byte 2 the FB found (signed), bytes 3 to 4 the SA found,
        /// high byte first.
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();
                Buffer.BlockCopy(resCdbData, responseData.ResultData.Start, responseData.ResultData.ResultData, 0, responseData.ResultData.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.ResultFb.Start, responseData.ResultFb.ResultData, 0, responseData.ResultFb.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.ResultSa.Start, responseData.ResultSa.ResultData, 0, responseData.ResultSa.ResultData.Length);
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
                ModeFbSaCalRough = 0x01,
                ModeFbSaCalFine = 0x02,
            }

            /// <summary>
            /// 調整モード
            /// </summary>
            public ModeT Mode { get; set; }

            /// <summary>
            /// FBオフセット
            /// </summary>
            public byte FbOffset { get; set; }

            /// <summary>
            /// SAオフセット
            /// </summary>
            public byte SaOffset { get; set; }

            /// <summary>
            /// 調整位置PSN
            /// </summary>
            public int Psn { get; set; }
        }

        public sealed class ResponseData : CdbResponseData
        {
            public VuResultResponseData ResultData { get; set; } = new VuResultResponseData();

            public FbResponseData ResultFb { get; set; } = new FbResponseData();

            public SaResponseData ResultSa { get; set; } = new SaResponseData();
        }

        internal sealed class FbResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (2); } }
            public override int End { get { return (2); } }
        }
        internal sealed class SaResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (3); } }
            public override int End { get { return (4); } }
        }
    }
}
