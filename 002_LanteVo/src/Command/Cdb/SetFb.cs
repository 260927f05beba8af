/*
 * Sets the focus balance on the drive and reads back the drive's result. GetRequestCdbData copies
 * the two FBal bytes into bytes 2 and 3 of the instance's command array and asks for 2 bytes back.
 * ExtractResponseCdbData copies only the result out of the answer.
 */
using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のフォーカスバランス設定を実施します。
    /// </summary>
    internal class SetFb : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。[2]-[3]はフォーカスバランス（big-endian）です。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x43, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public RequestData GetRequestCdbData(RequestData req)
        {
            try
            {
                // FBal needs at least two elements; a null or shorter array throws here and the
                // catch rethrows it wrapped. Any further elements are ignored.
                this.command[2] = req.FBal[0];
                this.command[3] = req.FBal[1];

                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                // Only the 2-byte result comes back, so that is all the request asks for.
                requestData.AllocationLength = 2;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// Bytes 0 to 1 hold the result.
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();
                // A null or too-short buffer makes BlockCopy throw, which the catch rethrows as
                // JigCustomException.
                Buffer.BlockCopy(resCdbData, responseData.ResultData.Start, responseData.ResultData.ResultData, 0, responseData.ResultData.ResultData.Length);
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
            /// <summary>フォーカスバランス（2バイト）</summary>
            public byte[] FBal { get; set; }
        }

        public sealed class ResponseData : CdbResponseData
        {
            public ResponseData()
            {
                // Creates the holder in the constructor so the copy has a target.
                this.ResultData = new VuResultResponseData();
            }

            public VuResultResponseData ResultData { get; set; }
        }
    }
}
