using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のJitter測定を実施します。
    /// </summary>
    internal class JitterMeasure : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。[2] Jitter種別, [3]-[6] 測定アドレス（PSN, big-endian）, [7] 測定モード。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x41, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>Jitter種別: DC Jitter (DVD)</summary>
        public byte DcJitter { get { return (0x00); } }

        /// <summary>Jitter種別: P-Jitter</summary>
        public byte PJitter { get { return (0x01); } }

        /// <summary>Jitter種別: i-MLSE (BD-TL/QL, BD-ROM 66GB)</summary>
        public byte IMlse { get { return (0x02); } }

        /// <summary>
        /// 測定モード: the mode bits are added together. SieMode and ZalvirioMode pick the read
        /// channel, OnlyMeasureOneRevolution limits the measurement to one revolution.
        /// </summary>
        public byte OnlyMeasureOneRevolution { get { return (0x01); } }

        public byte SieMode { get { return (0x40); } }

        public byte ZalvirioMode { get { return (0x80); } }

        public RequestData GetRequestCdbData(RequestData req)
        {
            try
            {
                this.command[2] = req.Jitter;
                Buffer.BlockCopy(req.Address, 0, this.command, 3, 4);
                this.command[7] = req.Mode;

                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                requestData.AllocationLength = 4;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// Bytes 0 to 1 hold the result, bytes 2 to 3 the raw jitter value (big-endian).
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();
                Buffer.BlockCopy(resCdbData, responseData.ResultData.Start, responseData.ResultData.ResultData, 0, responseData.ResultData.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.JitterValueData.Start, responseData.JitterValueData.ResultData, 0, responseData.JitterValueData.ResultData.Length);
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
            /// <summary>Jitter種別 (DcJitter / PJitter / IMlse)</summary>
            public byte Jitter { get; set; }

            /// <summary>測定アドレス（4バイト）</summary>
            public byte[] Address { get; set; }

            /// <summary>測定モード</summary>
            public byte Mode { get; set; }
        }

        public sealed class ResponseData : CdbResponseData
        {
            public ResponseData()
            {
                this.ResultData = new VuResultResponseData();
                this.JitterValueData = new VuWordData();
            }

            public VuResultResponseData ResultData { get; set; }

            public VuWordData JitterValueData { get; set; }
        }
    }

    /// <summary>
    /// Bytes 2 to 3 of a vendor command's reply: the first 16-bit value (big-endian).
    /// </summary>
    internal sealed class VuWordData : CdbResultResponseBase
    {
        public override int Start { get { return (2); } }
        public override int End { get { return (3); } }
    }
}
