/*
 * Builds the vendor FC 45 command that measures address errors at a disc address, then reads the
 * counts back from its reply. GetRequestCdbData writes the request fields into the instance's
 * command array and passes it to CreateRequestCdbData for a data-in transfer.
 * ExtractResponseCdbData copies the result word and the two 4-byte counts out of the returned
 * bytes, each field object giving its own Start offset. The command array is kept between calls,
 * so bytes 2 to 10 are rewritten on every request.
 */
using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のADIP（アドレス）エラー測定を実施します。
    /// </summary>
    internal class MeasureAdip : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。[2] 測定モード, [3]-[6] 測定アドレス（PSN, big-endian）,
        /// [7]-[10] サンプリング回数（big-endian, right-aligned）。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x45, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public RequestData GetRequestCdbData(RequestData req)
        {
            try
            {
                // The enum's byte value goes straight into byte 2, so STW sends 0x01.
                this.command[2] = (byte)req.Mode;
                // Address must hold at least four bytes, copied as given. A null or shorter array
                // throws, and the catch below rethrows it.
                Buffer.BlockCopy(req.Address, 0, this.command, 3, 4);
                // The command array is reused across calls, so the four count bytes are zeroed
                // first. Otherwise high bytes left by an earlier, longer count would survive a
                // shorter one.
                Array.Clear(this.command, 7, 4);
                // Right-aligning puts the count's last byte in byte 10. A 2-byte count {0x01,
                // 0x00} starts at 11 - 2 = 9 and leaves bytes 7 and 8 zero, so the drive gets
                // 0x00000100 = 256. An empty array copies nothing and sends zero.
                Buffer.BlockCopy(req.SamplingCount, 0, this.command, 11 - req.SamplingCount.Length, req.SamplingCount.Length);

                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                // Ten reply bytes hold the 2-byte result and the two 4-byte counts, ending at byte
                // 9 where PaaCount ends.
                requestData.AllocationLength = 10;
                return requestData;
            }
            catch (Exception ex)
            {
                // Any failure, such as a null field, comes out as a JigCustomException wrapping
                // the original.
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// Bytes 0 to 1 hold the result, 2 to 5 the corrected address errors, 6 to 9 the
        /// uncorrectable (PAA) ones, big-endian.
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();
                // Each copy reads from the field's Start offset for the length of that field's
                // buffer. A reply too short for a field makes Buffer.BlockCopy throw, and the
                // catch wraps it.
                Buffer.BlockCopy(resCdbData, responseData.ResultData.Start, responseData.ResultData.ResultData, 0, responseData.ResultData.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.ErrorCount.Start, responseData.ErrorCount.ResultData, 0, responseData.ErrorCount.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.PaaCount.Start, responseData.PaaCount.ResultData, 0, responseData.PaaCount.ResultData.Length);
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
            /// <summary>測定モード</summary>
            public enum MeasureMode : byte
            {
                /// <summary>STW（同期ワード）のアドレスエラー</summary>
                STW = 0x01,
            }

            /// <summary>測定モード</summary>
            public MeasureMode Mode { get; set; }

            /// <summary>測定アドレス（4バイト）</summary>
            public byte[] Address { get; set; }

            /// <summary>サンプリング回数（1～4バイト）</summary>
            public byte[] SamplingCount { get; set; }
        }

        public sealed class ResponseData : CdbResponseData
        {
            public ResponseData()
            {
                this.ResultData = new VuResultResponseData();
                this.ErrorCount = new ErrorCountResponseData();
                this.PaaCount = new PaaCountResponseData();
            }

            public VuResultResponseData ResultData { get; set; }

            public ErrorCountResponseData ErrorCount { get; set; }

            public PaaCountResponseData PaaCount { get; set; }
        }

        internal sealed class ErrorCountResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (2); } }
            public override int End { get { return (5); } }
        }
        internal sealed class PaaCountResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (6); } }
            public override int End { get { return (9); } }
        }
    }
}
