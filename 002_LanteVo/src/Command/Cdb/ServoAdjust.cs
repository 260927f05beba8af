/*
 * Runs a servo adjustment on the drive and reads back every value the adjustment produced. The
 * caller fills a RequestData with the sled position, the PSN and a media byte. The media byte is
 * built from DvdRom or BdTl, optionally or'ed with WriteAdjustValue. GetRequestCdbData writes
 * these into the instance's command array and asks for 70 bytes back. ExtractResponseCdbData then
 * walks a fixed list of ResponseData's fields and copies each one out of the answer. The command
 * array keeps the last parameters written until the next request.
 */
using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のサーボ調整を実施します。
    /// </summary>
    internal class ServoAdjust : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。[2]以降はパラメータ設定による変動部分です。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x30, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Media byte values: the disc (DVD-ROM or BD-ROM TL), or'ed with WriteAdjustValue to have
        /// the drive keep the values it adjusted.
        /// </summary>
        public byte DvdRom
        {
            get
            {
                // The media value for DVD-ROM, placed in bit 0.
                return (0x01);
            }
        }

        public byte BdTl
        {
            get
            {
                // The media value for BD TL, placed in bit 1.
                return (0x02);
            }
        }

        public byte WriteAdjustValue
        {
            get
            {
                // Bit 7 combines with either media value; for example, BdTl | WriteAdjustValue
                // gives 0x82.
                return (0x80);
            }
        }

        /// <summary>
        /// Vendor FC 30: bytes 2 to 3 the sled position, bytes 4 to 7 the PSN to adjust at (both
        /// high byte first), byte 8 the media byte.
        /// </summary>
        public RequestData GetRequestCdbData(RequestData req)
        {
            try
            {
                // AdjustSledPosition needs at least 2 bytes and AdjustPsn at least 4. Shorter
                // arrays make BlockCopy throw ArgumentException and null ones
                // ArgumentNullException, and the catch wraps both. Bytes are copied in array
                // order, so the caller must supply them high byte first.
                Buffer.BlockCopy(req.AdjustSledPosition, 0, this.command, 2, 2);
                Buffer.BlockCopy(req.AdjustPsn, 0, this.command, 4, 4);
                // The byte is written as given; nothing here checks it against DvdRom, BdTl or
                // WriteAdjustValue.
                this.command[8] = req.Media;

                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                // 70 bytes reach offset 69, where RfvgaRealgainIniData ends; it is the last field
                // read back.
                requestData.AllocationLength = 70;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// Bytes 0 to 1 hold the result; on an NG result byte 2 is the number of the adjustment that
        /// failed and bytes 3 to 4 its error code. The adjusted values follow from byte 5, in the
        /// order of ResponseData: one byte each, two (high byte first) for the offsets, tilt margin,
        /// loop gains, SA and home position offset.
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData r = new ResponseData();
                // The list names the fields in offset order, and each one is copied on its own. A
                // field added to ResponseData is read only once it is also added to this list. If
                // the answer is short, the first field past its end throws.
                foreach (CdbResultResponseBase field in new CdbResultResponseBase[] {
                    r.ResultData, r.NgAdjustNoData, r.ErrorCodeData, r.VgaosMData, r.VgaosS1Data, r.VgaosS2Data, r.AOffsetData,
                    r.BOffsetData, r.COffsetData, r.DOffsetData, r.EOffsetData, r.FOffsetData, r.GOffsetData, r.HOffsetData,
                    r.KbMfeData, r.KsMfeData, r.KbSfeData, r.KsSfeData, r.KsfeNormData, r.KfeShiftData, r.KfeNormData,
                    r.KteShiftData, r.KteNormData, r.TeBiasData, r.KbMppData, r.KsMppData, r.KbSppData, r.KsSppData,
                    r.TiltMarginData, r.XPosMainData, r.YPosMainData, r.KsppNormData, r.KceShiftData, r.KceNormData, r.CeBiasData,
                    r.SbadShiftData, r.SbadNormData, r.RfAttData, r.RfFgagupData, r.RfAgcGainData, r.RfGcdacData, r.FcsLoopGainData,
                    r.TrkLoopGainData, r.TiltData, r.FbData, r.SaData, r.HomePosOffsetData, r.ThermoTmpData, r.FeLevelData,
                    r.PiLevelData, r.SurfPiLevelData, r.PiLevelLowGainData, r.RfvgaFixvalData, r.RfvgaRealgainData, r.RfvgaRealgainIniData })
                {
                    // Each copy starts at field.Start and takes the length of field.ResultData.
                    // For example, TrkLoopGainData is read from offset 54.
                    Buffer.BlockCopy(resCdbData, field.Start, field.ResultData, 0, field.ResultData.Length);
                }
                return r;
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
            /// Sled位置（2バイト）
            /// </summary>
            public byte[] AdjustSledPosition { get; set; }

            /// <summary>
            /// 調整位置PSN（4バイト）
            /// </summary>
            public byte[] AdjustPsn { get; set; }

            /// <summary>
            /// メディア
            /// </summary>
            public byte Media { get; set; }
        }

        public sealed class ResponseData : CdbResponseData
        {
            /// <summary>
            /// The two numbers match the byte ranges in the extraction comment: ResultData covers
            /// offsets 0 to 1, NgAdjustNoData offset 2 and ErrorCodeData offsets 3 to 4. The
            /// setters are public, so a field replaced with null makes the extraction loop throw.
            /// </summary>
            public Field ResultData { get; set; } = new Field(0, 1);
            public Field NgAdjustNoData { get; set; } = new Field(2, 2);
            public Field ErrorCodeData { get; set; } = new Field(3, 4);
            /// <summary>
            /// The adjusted values start here and run without gaps up to offset 69.
            /// </summary>
            public Field VgaosMData { get; set; } = new Field(5, 5);
            public Field VgaosS1Data { get; set; } = new Field(6, 6);
            public Field VgaosS2Data { get; set; } = new Field(7, 7);
            /// <summary>
            /// The eight offsets A to H take two bytes each and fill offsets 8 to 23.
            /// </summary>
            public Field AOffsetData { get; set; } = new Field(8, 9);
            public Field BOffsetData { get; set; } = new Field(10, 11);
            public Field COffsetData { get; set; } = new Field(12, 13);
            public Field DOffsetData { get; set; } = new Field(14, 15);
            public Field EOffsetData { get; set; } = new Field(16, 17);
            public Field FOffsetData { get; set; } = new Field(18, 19);
            public Field GOffsetData { get; set; } = new Field(20, 21);
            public Field HOffsetData { get; set; } = new Field(22, 23);
            /// <summary>
            /// From here the gain and normalisation values are single bytes, from offset 24 to
            /// offset 37.
            /// </summary>
            public Field KbMfeData { get; set; } = new Field(24, 24);
            public Field KsMfeData { get; set; } = new Field(25, 25);
            public Field KbSfeData { get; set; } = new Field(26, 26);
            public Field KsSfeData { get; set; } = new Field(27, 27);
            public Field KsfeNormData { get; set; } = new Field(28, 28);
            public Field KfeShiftData { get; set; } = new Field(29, 29);
            public Field KfeNormData { get; set; } = new Field(30, 30);
            public Field KteShiftData { get; set; } = new Field(31, 31);
            public Field KteNormData { get; set; } = new Field(32, 32);
            public Field TeBiasData { get; set; } = new Field(33, 33);
            public Field KbMppData { get; set; } = new Field(34, 34);
            public Field KsMppData { get; set; } = new Field(35, 35);
            public Field KbSppData { get; set; } = new Field(36, 36);
            public Field KsSppData { get; set; } = new Field(37, 37);
            /// <summary>
            /// The tilt margin takes two bytes, offsets 38 and 39.
            /// </summary>
            public Field TiltMarginData { get; set; } = new Field(38, 39);
            public Field XPosMainData { get; set; } = new Field(40, 40);
            public Field YPosMainData { get; set; } = new Field(41, 41);
            public Field KsppNormData { get; set; } = new Field(42, 42);
            public Field KceShiftData { get; set; } = new Field(43, 43);
            public Field KceNormData { get; set; } = new Field(44, 44);
            public Field CeBiasData { get; set; } = new Field(45, 45);
            public Field SbadShiftData { get; set; } = new Field(46, 46);
            public Field SbadNormData { get; set; } = new Field(47, 47);
            public Field RfAttData { get; set; } = new Field(48, 48);
            public Field RfFgagupData { get; set; } = new Field(49, 49);
            public Field RfAgcGainData { get; set; } = new Field(50, 50);
            public Field RfGcdacData { get; set; } = new Field(51, 51);
            /// <summary>
            /// The focus and tracking loop gains take two bytes each, offsets 52 to 55.
            /// </summary>
            public Field FcsLoopGainData { get; set; } = new Field(52, 53);
            public Field TrkLoopGainData { get; set; } = new Field(54, 55);
            public Field TiltData { get; set; } = new Field(56, 56);
            public Field FbData { get; set; } = new Field(57, 57);
            /// <summary>
            /// SA and the home position offset take two bytes each, offsets 58 to 61.
            /// </summary>
            public Field SaData { get; set; } = new Field(58, 59);
            public Field HomePosOffsetData { get; set; } = new Field(60, 61);
            /// <summary>
            /// Every field from here to the end is a single byte, from offset 62 to offset 69.
            /// </summary>
            public Field ThermoTmpData { get; set; } = new Field(62, 62);
            public Field FeLevelData { get; set; } = new Field(63, 63);
            public Field PiLevelData { get; set; } = new Field(64, 64);
            public Field SurfPiLevelData { get; set; } = new Field(65, 65);
            public Field PiLevelLowGainData { get; set; } = new Field(66, 66);
            public Field RfvgaFixvalData { get; set; } = new Field(67, 67);
            public Field RfvgaRealgainData { get; set; } = new Field(68, 68);
            public Field RfvgaRealgainIniData { get; set; } = new Field(69, 69);
        }
    }
}
