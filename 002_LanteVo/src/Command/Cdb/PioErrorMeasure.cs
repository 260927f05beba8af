/*
 * Measures error counts at a disc address with the vendor FC 44 command, for BD or DVD, and splits
 * the reply into counts by media. GetRequestCdbData writes the media, address, sampling count and
 * one selector byte into the instance's command array and asks for a 12-byte data-in reply. The
 * caller must then use the extract method that matches the media it passed. Both reply layouts
 * start a count at byte 2, but their fields have different widths. Bytes 2 to 8 are rewritten on
 * every request, so no value from an earlier call stays in them.
 */
using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のエラー測定（BD: LDC/BIS, DVD: PI/PO）を実施します。
    /// </summary>
    internal class PioErrorMeasure : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。[2] メディア, [3]-[6] 測定アドレス（PSN, big-endian）,
        /// [7] サンプリング回数, [8] 測定選択（BD: BisSelect, DVD: PioSelect）。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x44, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>メディア</summary>
        public enum Media
        {
            /// <summary>
            /// The enum value becomes command byte 2, so Bd sends 0x00 and Dvd sends 0x01.
            /// </summary>
            Bd = 0x00,
            Dvd = 0x01,
        }

        /// <summary>BIS: the count field holds the corrected BIS errors.</summary>
        public byte BisErrorCollectionCount { get { return (0x00); } }

        /// <summary>BIS: the count field holds the BIS correction failures.</summary>
        public byte BisErrorCollectionFailCount { get { return (0x01); } }

        /// <summary>DVD: PI errors</summary>
        public byte Pi { get { return (0x00); } }

        /// <summary>DVD: PO errors</summary>
        public byte Po { get { return (0x01); } }

        /// <summary>
        /// The media argument, not a field of req, fills byte 2 and also decides which selector
        /// goes into byte 8; the other selector in req is ignored.
        /// </summary>
        public RequestData GetRequestCdbData(RequestData req, Media media)
        {
            try
            {
                this.command[2] = (byte)media;
                // Address needs at least four bytes. A null or shorter array throws and is
                // rethrown below as a JigCustomException.
                Buffer.BlockCopy(req.Address, 0, this.command, 3, 4);
                // The sampling count is a single byte, so it ranges from 0 to 255.
                this.command[7] = req.SamplingCount;
                // Only Bd sends BisSelect; any other value, Dvd included, sends PioSelect. The
                // selector values overlap: BisErrorCollectionCount and Pi are both 0x00, and
                // BisErrorCollectionFailCount and Po are both 0x01. Byte 8 therefore has meaning
                // only together with byte 2.
                this.command[8] = media == Media.Bd ? req.BisSelect : req.PioSelect;

                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                // Twelve bytes fit the BD layout, whose BIS count ends at byte 11. The DVD layout
                // uses only bytes 0 to 5 of them.
                requestData.AllocationLength = 12;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// BD: bytes 0 to 1 result, 2 to 5 LDC corrected count, 6 to 9 LDC failure count, 10 to 11
        /// BIS count (corrected or failures, as BisSelect asked), all big-endian.
        /// </summary>
        public BdResponseData ExtractBdResponseCdbData(byte[] resCdbData)
        {
            try
            {
                BdResponseData responseData = new BdResponseData();
                // Each field is copied from its Start offset for the length of its own buffer. A
                // reply too short to reach the BIS field at bytes 10 to 11 throws, and the catch
                // wraps it.
                Buffer.BlockCopy(resCdbData, responseData.ResultData.Start, responseData.ResultData.ResultData, 0, responseData.ResultData.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.LdcErrorCorrectionCount.Start, responseData.LdcErrorCorrectionCount.ResultData, 0, responseData.LdcErrorCorrectionCount.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.LdcErrorCorrectionFailCount.Start, responseData.LdcErrorCorrectionFailCount.ResultData, 0, responseData.LdcErrorCorrectionFailCount.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.BisCount.Start, responseData.BisCount.ResultData, 0, responseData.BisCount.ResultData.Length);
                return responseData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// DVD: bytes 0 to 1 result, 2 to 3 PI/PO error count, 4 to 5 uncorrectable (no solution)
        /// count, big-endian.
        /// </summary>
        public DvdResponseData ExtractDvdResponseCdbData(byte[] resCdbData)
        {
            try
            {
                DvdResponseData responseData = new DvdResponseData();
                Buffer.BlockCopy(resCdbData, responseData.ResultData.Start, responseData.ResultData.ResultData, 0, responseData.ResultData.ResultData.Length);
                // The PI/PO count reuses VuWordData, the shared type for bytes 2 to 3, so it is
                // read as a 2-byte value where the BD layout has a 4-byte count.
                Buffer.BlockCopy(resCdbData, responseData.PioErrorData.Start, responseData.PioErrorData.ResultData, 0, responseData.PioErrorData.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.PioNoSolutionErrorData.Start, responseData.PioNoSolutionErrorData.ResultData, 0, responseData.PioNoSolutionErrorData.ResultData.Length);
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
            /// <summary>測定アドレス（4バイト）</summary>
            public byte[] Address { get; set; }

            /// <summary>サンプリング回数</summary>
            public byte SamplingCount { get; set; }

            /// <summary>BD: BisErrorCollectionCount / BisErrorCollectionFailCount</summary>
            public byte BisSelect { get; set; }

            /// <summary>DVD: Pi / Po</summary>
            public byte PioSelect { get; set; }
        }

        /// <summary>
        /// The constructor creates all four field objects, so a new instance has buffers ready for
        /// ExtractBdResponseCdbData to fill.
        /// </summary>
        public sealed class BdResponseData : CdbResponseData
        {
            public BdResponseData()
            {
                this.ResultData = new VuResultResponseData();
                this.LdcErrorCorrectionCount = new LdcCountResponseData();
                this.LdcErrorCorrectionFailCount = new LdcFailCountResponseData();
                this.BisCount = new BisCountResponseData();
            }

            public VuResultResponseData ResultData { get; set; }

            public LdcCountResponseData LdcErrorCorrectionCount { get; set; }

            public LdcFailCountResponseData LdcErrorCorrectionFailCount { get; set; }

            public BisCountResponseData BisCount { get; set; }
        }

        /// <summary>
        /// Mirrors BdResponseData for the DVD layout: three fields, the last two ending at bytes 3
        /// and 5.
        /// </summary>
        public sealed class DvdResponseData : CdbResponseData
        {
            public DvdResponseData()
            {
                this.ResultData = new VuResultResponseData();
                this.PioErrorData = new VuWordData();
                this.PioNoSolutionErrorData = new PioNoSolutionResponseData();
            }

            public VuResultResponseData ResultData { get; set; }

            public VuWordData PioErrorData { get; set; }

            public PioNoSolutionResponseData PioNoSolutionErrorData { get; set; }
        }

        /// <summary>
        /// Start and End are inclusive reply positions, so 2 to 5 spans four bytes; the failure
        /// count follows at 6 to 9.
        /// </summary>
        internal sealed class LdcCountResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (2); } }
            public override int End { get { return (5); } }
        }
        internal sealed class LdcFailCountResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (6); } }
            public override int End { get { return (9); } }
        }
        /// <summary>
        /// The BIS count's two bytes are the last of the 12 bytes that GetRequestCdbData asks for.
        /// </summary>
        internal sealed class BisCountResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (10); } }
            public override int End { get { return (11); } }
        }
        /// <summary>
        /// This field starts right after the PI/PO word at bytes 2 to 3, so the DVD counts stay
        /// within the first six reply bytes.
        /// </summary>
        internal sealed class PioNoSolutionResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (4); } }
            public override int End { get { return (5); } }
        }
    }
}
