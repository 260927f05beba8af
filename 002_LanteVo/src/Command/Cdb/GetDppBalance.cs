/*
 * Reads the DPP balance found for layers L0 to L3 with vendor FC 35 and splits the ten-byte reply
 * into four two-byte fields. GetRequestCdbData sends fixed command bytes. ExtractResponseCdbData
 * copies each layer's two bytes raw into its own array, at offsets 2, 4, 6 and 8. The two result
 * bytes at the front are not kept in ResponseData.
 */
using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のDPPバランス調整結果取得を実施します。
    /// </summary>
    internal class GetDppBalance : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x35, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Vendor FC 35 with no parameters: the DPP balance the adjustment found for each layer.
        /// </summary>
        public RequestData GetRequestCdbData()
        {
            try
            {
                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                // Ten bytes: two of result plus four layers of two bytes each, ending at offset 9.
                requestData.AllocationLength = 10;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// Bytes 0 to 1 hold the result, then the DPP balance of layers L0 to L3, two bytes each, high
        /// byte first.
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();
                // Reply bytes 0x01 0x2C at offsets 2 to 3 become L0.ResultData {0x01, 0x2C}, which
                // is 300 when read high byte first.
                Buffer.BlockCopy(resCdbData, responseData.L0.Start, responseData.L0.ResultData, 0, responseData.L0.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.L1.Start, responseData.L1.ResultData, 0, responseData.L1.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.L2.Start, responseData.L2.ResultData, 0, responseData.L2.ResultData.Length);
                // With an eight-byte reply, L0 to L2 copy but this copy throws. The call then
                // fails with JigCustomException, so no partial ResponseData is returned.
                Buffer.BlockCopy(resCdbData, responseData.L3.Start, responseData.L3.ResultData, 0, responseData.L3.ResultData.Length);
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

        /// <summary>
        /// Each layer property starts with its own field object, ready for the copies.
        /// </summary>
        public sealed class ResponseData : CdbResponseData
        {
            public L0ResponseData L0 { get; set; } = new L0ResponseData();

            public L1ResponseData L1 { get; set; } = new L1ResponseData();

            public L2ResponseData L2 { get; set; } = new L2ResponseData();

            public L3ResponseData L3 { get; set; } = new L3ResponseData();
        }

        /// <summary>
        /// Each layer field spans two bytes, Start to End inclusive.
        /// </summary>
        internal sealed class L0ResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (2); } }
            public override int End { get { return (3); } }
        }
        internal sealed class L1ResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (4); } }
            public override int End { get { return (5); } }
        }
        internal sealed class L2ResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (6); } }
            public override int End { get { return (7); } }
        }
        /// <summary>
        /// Offsets 8 to 9 end at the last byte the request asks for.
        /// </summary>
        internal sealed class L3ResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (8); } }
            public override int End { get { return (9); } }
        }
    }
}
