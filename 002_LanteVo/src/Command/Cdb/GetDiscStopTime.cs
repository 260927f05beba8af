/*
 * Reads how long the last spindle stop took with vendor FC 21, asking for six bytes and keeping
 * bytes 2 to 5 as one four-byte field. The command bytes are fixed, and the reply is copied raw,
 * so the caller assembles the time.
 */
using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のディスク停止時間取得を実施します: how long the last spindle stop took.
    /// </summary>
    internal class GetDiscStopTime : CdbBase
    {
        /// <summary>Reply bytes: result (2) and stop time (4).</summary>
        private const int AllocationLength = 6;

        /// <summary>
        /// CDBコマンドを表します。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x21, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public GetDiscStopTime()
        {
        }

        public RequestData GetRequestCdbData()
        {
            try
            {
                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                // The unqualified AllocationLength is the class's constant 6, assigned to the
                // request's uint? property. It covers offsets 0 to 5.
                requestData.AllocationLength = AllocationLength;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// Bytes 0 to 1 hold the result, 2 to 5 the stop time in ms (big-endian).
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();
                // Only the stop time is kept. Bytes 00 00 01 F4 read high byte first give 500 ms.
                // A reply under six bytes makes BlockCopy throw.
                Buffer.BlockCopy(resCdbData, responseData.StopTimeData.Start, responseData.StopTimeData.ResultData, 0, responseData.StopTimeData.ResultData.Length);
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
            public ResponseData()
            {
                // Created here so the field exists before ExtractResponseCdbData copies into it.
                this.StopTimeData = new StopTimeResponseData();
            }

            public StopTimeResponseData StopTimeData { get; set; }
        }

        internal sealed class StopTimeResponseData : CdbResultResponseBase
        {
            /// <summary>
            /// Offsets 2 to 5 inclusive give four bytes.
            /// </summary>
            public override int Start { get { return (2); } }
            public override int End { get { return (5); } }
        }
    }
}
