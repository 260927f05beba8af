using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のMODE SELECT(10)（SPC 0x55）を実施します。
    /// </summary>
    internal class ModeSelect : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。[1] PF=1（ページ形式）、[7]-[8]はパラメータリスト長です。
        /// </summary>
        private byte[] command = new byte[] { 0x55, 0x10, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Bytes 7 and 8 take ParameterListLength (big-endian); the parameter list (mode parameter
        /// header and pages) goes to the drive as TransferData.
        /// </summary>
        public RequestData GetRequestCdbData(RequestData req)
        {
            try
            {
                this.command[7] = req.ParameterListLength[0];
                this.command[8] = req.ParameterListLength[1];
                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataOut);
                requestData.TransferData = req.TransferData;
                requestData.AllocationLength = (uint)(req.ParameterListLength[0] << 8 | req.ParameterListLength[1]);
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// The reply carries no data, so the input is ignored.
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            return new ResponseData();
        }

        public sealed class RequestData : CdbRequestBase
        {
            /// <summary>
            /// Parameter List Length（2 byte, big-endian）
            /// </summary>
            public byte[] ParameterListLength { get; set; }
        }

        public sealed class ResponseData : CdbResponseData
        {
        }
    }
}
