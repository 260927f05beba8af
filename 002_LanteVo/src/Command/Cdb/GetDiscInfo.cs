/*
 * Reads the disc's time stamp with vendor FC 06, asking for eight bytes and keeping bytes 2 to 7
 * as one six-byte field. The request has fixed command bytes, and the reply bytes are copied raw
 * without being decoded here.
 */
using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のディスク情報（BDのタイムスタンプ）取得を実施します。
    /// </summary>
    internal class GetDiscInfo : CdbBase
    {
        private byte[] command = new byte[] { 0xfc, 0x06, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public RequestData GetRequestCdbData()
        {
            try
            {
                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                // Eight bytes reach offset 7, where the time stamp ends.
                requestData.AllocationLength = 8;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// Bytes 2 to 7: the disc's time stamp.
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();
                // Reply bytes 0 to 1 are not kept. A reply shorter than eight bytes makes
                // BlockCopy throw, which the caller sees as JigCustomException.
                Buffer.BlockCopy(resCdbData, responseData.TimeStamp.Start, responseData.TimeStamp.ResultData, 0, responseData.TimeStamp.ResultData.Length);
                return responseData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        public sealed class RequestData : CdbRequestBase
        {
        }

        public sealed class ResponseData : CdbResponseData
        {
            /// <summary>
            /// The constructor creates TimeStamp so ExtractResponseCdbData can copy into it at
            /// once.
            /// </summary>
            public ResponseData()
            {
                this.TimeStamp = new TimeStampResponseData();
            }

            public TimeStampResponseData TimeStamp { get; set; }
        }

        internal sealed class TimeStampResponseData : CdbResultResponseBase
        {
            /// <summary>
            /// Offsets 2 to 7 inclusive give a six-byte array.
            /// </summary>
            public override int Start { get { return (2); } }
            public override int End { get { return (7); } }
        }
    }
}
