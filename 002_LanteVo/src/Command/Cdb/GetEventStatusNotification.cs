using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のGET EVENT STATUS NOTIFICATION（MMC 0x4A, polled, media class）を実施します。
    /// </summary>
    internal class GetEventStatusNotification : CdbBase
    {
        /// <summary>Reply bytes: the event header (4) and the media event descriptor (4).</summary>
        private const int AllocationLength = 8;

        /// <summary>
        /// CDBコマンドを表します。[1] polled, [4] notification class request: media (0x10),
        /// [7]-[8] allocation length.
        /// </summary>
        private byte[] command = new byte[] { 0x4a, 0x01, 0x00, 0x00, 0x10, 0x00, 0x00, 0x00, AllocationLength, 0x00 };

        public GetEventStatusNotification()
        {
        }

        public RequestData GetRequestCdbData()
        {
            try
            {
                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                requestData.AllocationLength = AllocationLength;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// Byte 5 is the media status of the media event descriptor: bit 1 media present, bit 0
        /// door or tray open.
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();
                Buffer.BlockCopy(resCdbData, responseData.MediaPresentData.Start, responseData.MediaPresentData.ResultData, 0, responseData.MediaPresentData.ResultData.Length);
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
                this.MediaPresentData = new MediaPresentResponseData();
            }

            public MediaPresentResponseData MediaPresentData { get; set; }
        }

        internal sealed class MediaPresentResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (5); } }
            public override int End { get { return (5); } }
        }
    }
}
