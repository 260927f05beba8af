/*
 * Sends the fixed vendor FC 25 command, which moves the slider to its home position, and reads
 * back only the result word. The command bytes never change, so GetRequestCdbData only sets the
 * 2-byte reply length. ExtractResponseCdbData copies the result from its Start offset into a new
 * ResponseData.
 */
using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のスライダー（光ピックアップ）内周移動を実施します。
    /// </summary>
    internal class MoveSliderHome : CdbBase
    {
        /// <summary>Reply bytes: the result.</summary>
        private const int AllocationLength = 2;

        /// <summary>
        /// CDBコマンドを表します。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x25, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public MoveSliderHome()
        {
        }

        public RequestData GetRequestCdbData()
        {
            try
            {
                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                // Two bytes are asked for, exactly the result word; nothing else of the reply is
                // read.
                requestData.AllocationLength = AllocationLength;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// Bytes 0 to 1 hold the result ("OK" when the slider reached home).
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();
                // A reply too short for the result field makes the copy throw, and the catch
                // rethrows it wrapped in a JigCustomException.
                Buffer.BlockCopy(resCdbData, responseData.ResultData.Start, responseData.ResultData.ResultData, 0, responseData.ResultData.ResultData.Length);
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
                this.ResultData = new VuResultResponseData();
            }

            public VuResultResponseData ResultData { get; set; }
        }
    }
}
