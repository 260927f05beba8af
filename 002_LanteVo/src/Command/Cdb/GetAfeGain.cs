using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のAFEゲイン取得を実施します。
    /// </summary>
    internal class GetAfeGain : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x36, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Vendor FC 36 with no parameters: the AFE gain settings for the disc at the current position.
        /// </summary>
        public RequestData GetRequestCdbData()
        {
            try
            {
                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                requestData.AllocationLength = 20;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// Bytes 0 to 1 hold the result, bytes 2 to 3 are reserved, bytes 4 to 19 the AFE gain data.
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();
                Buffer.BlockCopy(resCdbData, responseData.ResultData.Start, responseData.ResultData.ResultData, 0, responseData.ResultData.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.AfeDataData.Start, responseData.AfeDataData.ResultData, 0, responseData.AfeDataData.ResultData.Length);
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
            public VuResultResponseData ResultData { get; set; } = new VuResultResponseData();

            public AfeDataResponseData AfeDataData { get; set; } = new AfeDataResponseData();
        }

        internal sealed class AfeDataResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (4); } }
            public override int End { get { return (19); } }
        }
    }
}
