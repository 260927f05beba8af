/*
 * Reads one register of the TI motor driver and returns its value. GetRequestCdbData writes the
 * requested address into byte 2 of the instance's command array and builds a DataIn request for 4
 * bytes. ExtractResponseCdbData later copies the result and the register byte out of the answer.
 * The command array is changed in place, so it keeps the last address until the next request
 * overwrites it.
 */
using System;
namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のTIモータードライバのレジスタ読み出しを実施します。
    /// </summary>
    internal class ReadTiRegister : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。[2]はレジスタアドレスです。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x61, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public RequestData GetRequestCdbData(RequestData req)
        {
            try
            {
                // A null req throws NullReferenceException here, which the catch rethrows as
                // JigCustomException.
                this.command[2] = req.Address;

                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                // 4 bytes cover offsets 0 to 3, which includes the register value at offset 2.
                requestData.AllocationLength = 4;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// Bytes 0 to 1 hold the result, byte 2 the register value.
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();
                Buffer.BlockCopy(resCdbData, responseData.ResultData.Start, responseData.ResultData.ResultData, 0, responseData.ResultData.ResultData.Length);
                // The copy length comes from the ResultData array of RegisterValueResponseData,
                // not from End.
                Buffer.BlockCopy(resCdbData, responseData.RegisterValue.Start, responseData.RegisterValue.ResultData, 0, responseData.RegisterValue.ResultData.Length);
                return responseData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        public sealed class RequestData : CdbRequestBase
        {
            /// <summary>レジスタアドレス</summary>
            public byte Address { get; set; }
        }

        public sealed class ResponseData : CdbResponseData
        {
            /// <summary>
            /// Both holders are get-only and created with the object, so each response has its own.
            /// </summary>
            public VuResultResponseData ResultData { get; } = new VuResultResponseData();

            public RegisterValueResponseData RegisterValue { get; } = new RegisterValueResponseData();
        }

        internal sealed class RegisterValueResponseData : CdbResultResponseBase
        {
            /// <summary>
            /// Start and End are both 2, so the register value is one byte.
            /// </summary>
            public override int Start { get { return (2); } }
            public override int End { get { return (2); } }
        }
    }
}
