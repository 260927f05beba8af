using System;
namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のレーザーIOP/VOP測定を実施します。
    /// </summary>
    internal class GetViop : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。[2]以降はパラメータ設定による変動部分です。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x60, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>測定モード: IOP (mA) か VOP (mV) か</summary>
        public enum ModeType : byte
        {
            MEASURE_IOP = 0x01,
            MEASURE_VOP = 0x02,
        }

        /// <summary>測定するメディア (ビットの組合せ)</summary>
        public enum MediaType : byte
        {
            BDEX2 = 0x01,
            DVD = 0x02,
            BDSL = 0x04,
            BDEX2_DVD_BDSL = 0x07,
        }

        /// <summary>
        /// Byte 2 mode, byte 3 media, bytes 4 to 6 the wait of BD EX2, DVD and BD SL.
        /// </summary>
        public RequestData GetRequestCdbData(RequestData req)
        {
            try
            {
                this.command[2] = (byte)req.Mode;
                this.command[3] = (byte)req.Media;
                this.command[4] = req.WaitBd;
                this.command[5] = req.WaitDvd;
                this.command[6] = req.WaitBd2;

                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                requestData.AllocationLength = 16;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// CDBコマンドで求められた検査結果データを戻り値データから抽出し、RESPONSEデータのクラス型に編集します。
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();
                foreach (var data in new CdbResultResponseBase[] { responseData.ResultData, responseData.OpTempData, responseData.BdViopData, responseData.DvdViopData,
                    responseData.BdSlViopData, responseData.BddViopData, responseData.DvddViopData, responseData.BdSldViopData })
                {
                    Buffer.BlockCopy(resCdbData, data.Start, data.ResultData, 0, data.ResultData.Length);
                }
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
            public ModeType Mode { get; set; }

            public MediaType Media { get; set; }

            /// <summary>BD EX2 の待ち時間</summary>
            public byte WaitBd { get; set; }

            /// <summary>DVD の待ち時間</summary>
            public byte WaitDvd { get; set; }

            /// <summary>BD SL の待ち時間</summary>
            public byte WaitBd2 { get; set; }
        }

        /// <summary>
        /// Each value is a big-endian 16-bit word: OP temperature (signed, deg.), then the IOP or VOP
        /// of BD EX2, DVD and BD SL, then their deltas (signed).
        /// </summary>
        public sealed class ResponseData : CdbResponseData
        {
            public VuResultResponseData ResultData { get; } = new VuResultResponseData();
            public Word OpTempData { get; } = new Word(2);
            public Word BdViopData { get; } = new Word(4);
            public Word DvdViopData { get; } = new Word(6);
            public Word BdSlViopData { get; } = new Word(8);
            public Word BddViopData { get; } = new Word(10);
            public Word DvddViopData { get; } = new Word(12);
            public Word BdSldViopData { get; } = new Word(14);
        }


        /// <summary>A two-byte field at the given offset.</summary>
        internal sealed class Word : CdbResultResponseBase
        {
            private readonly int start;
            public Word(int start) { this.start = start; }
            public override int Start { get { return (this.start); } }
            public override int End { get { return (this.start + 1); } }
        }
    }
}
