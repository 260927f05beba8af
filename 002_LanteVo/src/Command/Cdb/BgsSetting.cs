/*
 * Builds the vendor FC 05 request that switches the BGS function with a mode and a parameter byte,
 * and keeps the result field of the two-byte reply. The mode and parameter are written into the
 * shared command array before it is cloned into the request. They stay in that array until the
 * next call overwrites them.
 */
using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のBGS機能設定を実施します。
    /// </summary>
    internal class BgsSetting : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。[2]はモード、[3]はパラメータです。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x05, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// モード
        /// </summary>
        public enum ModeType : byte
        {
            BgsOnOff = 0x01,
        }

        /// <summary>
        /// Param: bit 4 set = ON with the delay in bits 0 to 3 (0 = Auto ON); 0 = OFF.
        /// </summary>
        public byte BgsOn => 0x10;

        /// <summary>
        /// Param for OFF. For ON, combine BgsOn with a delay, for example 0x10 | 0x03 = 0x13.
        /// </summary>
        public byte BgsOff => 0x00;

        public RequestData GetRequestCdbData(RequestData req)
        {
            try
            {
                this.command[2] = (byte)req.Mode;
                // Param is written as given, with no bits masked or checked.
                this.command[3] = req.Param;
                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                // Two bytes cover only the result field of the reply.
                requestData.AllocationLength = 2;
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
                // A reply shorter than the result field makes BlockCopy throw, and it is rethrown
                // as JigCustomException.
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
            public ModeType Mode { get; set; }

            public byte Param { get; set; }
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
