/*
 * Builds the request block for the disc detection study command and unpacks its reply.
 * GetRequestCdbData copies the caller's RequestData values into a fixed 12-byte command template
 * and passes it to the CdbBase helper as a data-in transfer with an 80-byte allocation length.
 * ExtractResponseCdbData copies fixed byte ranges of the raw reply into a ResponseData whose
 * nested slice classes each give their own Start and End offsets. Both methods rethrow any failure
 * as JigCustomException.
 */
using System;
namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）の自分研を実施します。
    /// </summary>
    internal class DiscDetStudy : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。[2]以降はパラメータ設定による変動部分です。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x2e, 0x01, 0x05, 0x01, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00 };
        
        /// <summary>
        /// インスタンスを生成します。
        /// </summary>
        public DiscDetStudy()
        {

        }

        /// <summary>
        /// Fills the template in place: MediaType goes to byte 2, SwingCount to byte 3, FeNums to
        /// byte 4, PiNums to byte 5, VepWrite to byte 6, and the first two SledOffset bytes to
        /// bytes 7 and 8, while bytes 0, 1 and 9 to 11 keep their template values. Because the
        /// array is an instance field, these values stay in it after the call until the next call
        /// overwrites them. SledOffset must hold at least two bytes, otherwise the index fails and
        /// surfaces as JigCustomException.
        /// </summary>
        public RequestData GetRequestCdbData(RequestData req)
        {
            try
            {
                this.command[2] = req.MediaType;
                this.command[3] = req.SwingCount;
                this.command[4] = req.FeNums;
                this.command[5] = req.PiNums;
                this.command[6] = req.VepWrite;
                this.command[7] = req.SledOffset[0];
                this.command[8] = req.SledOffset[1];

                // The allocation length of 80 is assigned after the helper returns, so it replaces
                // any value the helper left on the object.
                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                requestData.AllocationLength = 80;
                return requestData;
            }
            catch (Exception ex)
            {
                // Every exception, including argument and index errors, reaches the caller as the
                // single JigCustomException type.
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// Each Buffer.BlockCopy reads resCdbData starting at the slice's Start offset and writes
        /// into that slice's own ResultData array, copying as many bytes as that array holds; End
        /// is not consulted here. For example, DvdPiTime0Data is read starting at byte 22. A null
        /// reply, or one too short for a slice, makes BlockCopy throw, and that error is rethrown
        /// as JigCustomException.
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();

                Buffer.BlockCopy(resCdbData, responseData.ResultData.Start, responseData.ResultData.ResultData, 0, responseData.ResultData.ResultData.Length);
                
                Buffer.BlockCopy(resCdbData, responseData.DvdFeNumData.Start, responseData.DvdFeNumData.ResultData, 0, responseData.DvdFeNumData.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.DvdPiNumData.Start, responseData.DvdPiNumData.ResultData, 0, responseData.DvdPiNumData.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.DvdFeTime0Data.Start, responseData.DvdFeTime0Data.ResultData, 0, responseData.DvdFeTime0Data.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.DvdPiLv0Data.Start, responseData.DvdPiLv0Data.ResultData, 0, responseData.DvdPiLv0Data.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.DvdPiTime0Data.Start, responseData.DvdPiTime0Data.ResultData, 0, responseData.DvdPiTime0Data.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.DvdDdTemp.Start, responseData.DvdDdTemp.ResultData, 0, responseData.DvdDdTemp.ResultData.Length);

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
            #region Enum
            /// <summary>
            /// メディアタイプ列挙型を定義します。
            /// </summary>
            public enum MediaTypeParam
            {
                /// <summary>
                /// MediaType is a plain byte, so one of these values is cast to byte before it is
                /// stored there and written to command byte 2.
                /// </summary>
                Bd      = 0x00,
                Dvd     = 0x01,
            }

            /// <summary>
            /// VEP情報書き込み列挙型を定義します。
            /// </summary>
            public enum VepWriteParam
            {
                /// <summary>
                /// VEP情報を書き込みしない
                /// </summary>
                NotWritingDataToVep = 0x0,

                /// <summary>
                /// VEP情報を書き込みする
                /// </summary>
                WritingDataToVep = 0x01,
            }
            #endregion

            #region プロパティ
            /// <summary>
            /// メディアタイプ
            /// </summary>
            public byte MediaType { get; set; }
            
            /// <summary>
            /// SwingCount
            /// </summary>
            public byte SwingCount { get; set; }

            /// <summary>
            /// FECを取得する回数
            /// </summary>
            public byte FeNums { get; set; }

            /// <summary>
            /// PIビット誤り率を取得する回数
            /// </summary>
            public byte PiNums { get; set; }

            /// <summary>
            /// FE/PI情報リードアフタライトの書き込み（チェック用）
            /// </summary>
            public byte VepWrite { get; set; }

            /// <summary>
            /// SledOffset
            /// </summary>
            public byte[] SledOffset { get; set; }

            #endregion
        }

        /// <summary>
        /// The constructor creates every slice object, so ExtractResponseCdbData can copy straight
        /// into their ResultData arrays.
        /// </summary>
        public sealed class ResponseData : CdbResponseData
        {
            public ResponseData ()
            {
                this.ResultData         = new ResultResponseData();
                this.DvdFeNumData       = new DvdFeNumResponseData();
                this.DvdPiNumData       = new DvdPiNumResponseData();
                this.DvdFeTime0Data     = new DvdFeTime0ResponseData();
                this.DvdPiLv0Data       = new DvdPiLv0ResponseData();
                this.DvdPiTime0Data     = new DvdPiTime0ResponseData();
                this.DvdDdTemp          = new DvdDdTempResponseData();
            }

            public ResultResponseData ResultData { get; set; }
            
            public DvdFeNumResponseData DvdFeNumData { get; set; }

            public DvdPiNumResponseData DvdPiNumData { get; set; }

            public DvdFeTime0ResponseData DvdFeTime0Data { get; set; }

            public DvdPiLv0ResponseData DvdPiLv0Data { get; set; }

            public DvdPiTime0ResponseData DvdPiTime0Data { get; set; }

            public DvdDdTempResponseData DvdDdTemp { get; set; }
        }

        /// <summary>
        /// Each slice class fixes a Start and End pair in the reply. Single-byte slices such as
        /// DvdFeNumResponseData (4 to 4) have equal ends, and two-byte ones span a pair, such as
        /// DvdDdTempResponseData (30 to 31). Bytes outside these ranges, such as 2, 3 and 6 to 9,
        /// are not copied.
        /// </summary>
        internal sealed class ResultResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (0); } }
            public override int End { get { return (1); } }
        }
        internal sealed class DvdFeNumResponseData : CdbResultResponseBase
        { 
            public override int Start { get { return (4); } }
            public override int End { get { return (4); } }
        }
        internal sealed class DvdPiNumResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (5); } }
            public override int End { get { return (5); } }
        }
        internal sealed class DvdFeTime0ResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (10); } }
            public override int End { get { return (11); } }
        }
        internal sealed class DvdPiLv0ResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (14); } }
            public override int End { get { return (15); } }
        }
        internal sealed class DvdPiTime0ResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (22); } }
            public override int End { get { return (23); } }
        }
        internal sealed class DvdDdTempResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (30); } }
            public override int End { get { return (31); } }
        }
    }
}
