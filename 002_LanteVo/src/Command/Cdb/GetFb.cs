/*
 * Reads the focus balance from the drive with a fixed 12-byte vendor CDB and splits the 4-byte
 * reply into a result word and a balance word. GetRequestCdbData passes the unchanged command and
 * DataIn to CreateRequestCdbData to build the request. ExtractResponseCdbData later copies each
 * field out of the returned bytes, using the Start offset of that field's object. An exception
 * from either step reaches the caller as a JigCustomException wrapping the original.
 */
using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のフォーカスバランス取得を実施します。
    /// </summary>
    internal class GetFb : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。パラメータはありません。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x42, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Builds the read of the current focus balance; the drive answers the result and the balance.
        /// </summary>
        public RequestData GetRequestCdbData()
        {
            try
            {
                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                // Four bytes cover the whole reply: two for the result and two for the balance. A
                // smaller value would cut off the balance word.
                requestData.AllocationLength = 4;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// Bytes 0 to 1 hold the result, bytes 2 to 3 the focus balance (big-endian).
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();
                // Buffer.BlockCopy throws when resCdbData is null or ends before a field's Start
                // plus its buffer length. The catch below rethrows that as JigCustomException.
                Buffer.BlockCopy(resCdbData, responseData.ResultData.Start, responseData.ResultData.ResultData, 0, responseData.ResultData.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.FbalInitData.Start, responseData.FbalInitData.ResultData, 0, responseData.FbalInitData.ResultData.Length);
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
        }

        public sealed class ResponseData : CdbResponseData
        {
            public ResponseData()
            {
                this.ResultData = new VuResultResponseData();
                this.FbalInitData = new VuWordData();
            }

            public VuResultResponseData ResultData { get; set; }

            public VuWordData FbalInitData { get; set; }
        }
    }
}
