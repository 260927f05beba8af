/*
 * Builds the vendor FC 57 CDB that has the drive measure TE amplitude, and decodes its reply.
 * GetRequestCdbData writes the request's count, servo state and flags into the reused command
 * array and sizes the data-in transfer from the count. ExtractResponseCdbData then copies the
 * 2-byte result and the data length. Only when that length matches TeVppCount measurements does it
 * also copy the ten 2-byte values at fixed offsets. Each offset comes from a nested
 * CdbResultResponseBase subclass that gives inclusive Start and End bytes.
 */
using System;
using System.Linq;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のTE振幅（Vpp）測定を実施します。
    /// </summary>
    internal class MeasureTeVpp : CdbBase
    {
        /// <summary>
        /// 応答に含まれる測定値の数
        /// </summary>
        private const int TeVppCount = 10;

        /// <summary>
        /// CDBコマンドを表します。[2]以降はパラメータ設定による変動部分です。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x57, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Vendor FC 57: byte 2 the number of measurements, byte 3 the track servo state during
        /// them, byte 4 flags. The reply: bytes 0 to 1 the result, 2 to 3 the length of the data
        /// that follows, then one 2-byte big-endian Vpp a measurement.
        /// </summary>
        public RequestData GetRequestCdbData(RequestData req)
        {
            try
            {
                // The command array is an instance field, so bytes 2 to 4 keep the previous call's
                // values until they are overwritten here; bytes 5 to 11 stay zero.
                this.command[2] = req.MeasureCount;
                this.command[3] = req.TrackServo;
                this.command[4] = req.Flags;

                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                // 4 header bytes (result and data length) plus 2 bytes per measurement, so a
                // MeasureCount of 10 gives 24.
                requestData.AllocationLength = (uint)(4 + req.MeasureCount * 2);
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// Copies the result and the data length; the measurements only when the data length is
        /// that of TeVppCount of them (DataLengthCheck).
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();
                Buffer.BlockCopy(resCdbData, responseData.Result.Start, responseData.Result.ResultData, 0, responseData.Result.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.DataLength.Start, responseData.DataLength.ResultData, 0, responseData.DataLength.ResultData.Length);
                // The data length is read high byte first, so 0x00 0x14 gives 20.
                int dataLength = responseData.DataLength.ResultData[0] << 8 | responseData.DataLength.ResultData[1];
                // With TeVppCount 10 and 2 bytes each, only a length of 20 passes, and the reply
                // must then hold at least 3 + 1 + 20 = 24 bytes, which keeps every copy below in
                // bounds.
                responseData.DataLengthCheck = dataLength == TeVppCount * responseData.DataLengthOffset
                    && resCdbData.Length >= responseData.DataLength.End + 1 + dataLength;
                // When the check fails, the TeVppResult entries are returned without being filled
                // from the reply.
                if (responseData.DataLengthCheck)
                {
                    foreach (var teVpp in responseData.TeVppResult)
                    {
                        Buffer.BlockCopy(resCdbData, teVpp.Start, teVpp.ResultData, 0, teVpp.ResultData.Length);
                    }
                }
                return responseData;
            }
            catch (Exception ex)
            {
                // Any failure, such as a reply shorter than 4 bytes making Buffer.BlockCopy throw,
                // reaches the caller as JigCustomException.
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        public sealed class RequestData : CdbRequestBase
        {
            /// <summary>
            /// 測定回数
            /// </summary>
            public byte MeasureCount { get; set; }

            /// <summary>
            /// 測定中のトラッキングサーボ状態
            /// </summary>
            public byte TrackServo { get; set; }

            public byte Flags { get; set; }
        }

        public sealed class ResponseData : CdbResponseData
        {
            public VuResultResponseData Result { get; } = new VuResultResponseData();

            public DataLengthResponseData DataLength { get; } = new DataLengthResponseData();

            /// <summary>
            /// データ長が測定値TeVppCount個分であるか
            /// </summary>
            public bool DataLengthCheck { get; set; }

            /// <summary>
            /// 測定値1個のバイト数
            /// </summary>
            public int DataLengthOffset { get { return (2); } }

            /// <summary>
            /// One field per measurement, indexed 0 to 9, created with each response object.
            /// </summary>
            public TeVppResponseData[] TeVppResult { get; } = Enumerable.Range(0, TeVppCount).Select(i => new TeVppResponseData(i)).ToArray();
        }

        internal sealed class DataLengthResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (2); } }
            public override int End { get { return (3); } }
        }

        internal sealed class TeVppResponseData : CdbResultResponseBase
        {
            private readonly int index;

            public TeVppResponseData(int index)
            {
                this.index = index;
            }

            /// <summary>
            /// Measurement i sits at offsets 4 + 2i and 5 + 2i, so index 9 ends at byte 23, the
            /// last byte of a 24-byte reply.
            /// </summary>
            public override int Start { get { return (4 + this.index * 2); } }
            public override int End { get { return (5 + this.index * 2); } }
        }
    }
}
