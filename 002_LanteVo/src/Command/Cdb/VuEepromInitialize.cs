/*
 * Builds vendor command FC 10 from five sub-function codes and reads the error code out of the
 * four-byte reply. GetRequestCdbData fills CDB bytes 2 to 9 of the instance's command array, then
 * ExtractResponseCdbData copies reply bytes 2 and 3 into ErrorCodeData; the result in bytes 0 and
 * 1 is not copied.
 */
using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のV-EEPROM初期化を実施します（ベンダーコマンド FC 10）。
    /// </summary>
    internal class VuEepromInitialize : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。[2]以降はパラメータ設定による変動部分です。
        /// [2-5] SubFunctionCode1-4, [6-9] SubFunctionCode5
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x10, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public VuEepromInitialize()
        {

        }

        public RequestData GetRequestCdbData(RequestData req)
        {
            try
            {
                this.command[2] = req.SubFunctionCode1;
                this.command[3] = req.SubFunctionCode2;
                this.command[4] = req.SubFunctionCode3;
                this.command[5] = req.SubFunctionCode4;
                // SubFunctionCode5 must hold at least four bytes: a shorter array throws
                // ArgumentException and null throws ArgumentNullException, after bytes 2 to 5 of
                // the command were already written.
                Buffer.BlockCopy(req.SubFunctionCode5, 0, this.command, 6, 4);

                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                // Four bytes cover the two-byte result plus the two-byte error code.
                requestData.AllocationLength = 4;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();
                // ErrorCodeData.Start is 2, so a reply shorter than four bytes cannot supply the
                // code and the copy throws, wrapped below.
                Buffer.BlockCopy(resCdbData, responseData.ErrorCodeData.Start, responseData.ErrorCodeData.ResultData, 0, responseData.ErrorCodeData.ResultData.Length);
                return responseData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        public sealed class RequestData : CdbRequestBase
        {
            public byte SubFunctionCode1 { get; set; }

            public byte SubFunctionCode2 { get; set; }

            public byte SubFunctionCode3 { get; set; }

            public byte SubFunctionCode4 { get; set; }

            /// <summary>4バイト</summary>
            public byte[] SubFunctionCode5 { get; set; }
        }

        public sealed class ResponseData : CdbResponseData
        {
            public ResponseData()
            {
                // Set here so the copy in ExtractResponseCdbData has a target.
                this.ErrorCodeData = new VuErrorCodeResponseData();
            }

            public VuErrorCodeResponseData ErrorCodeData { get; set; }
        }
    }
}
