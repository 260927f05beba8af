/*
 * Reads the AD converter's initial offsets with vendor FC 34 and splits the five-byte reply into a
 * result field and three one-byte fields. GetRequestCdbData sends fixed command bytes and asks for
 * five bytes back. ExtractResponseCdbData gives each field its own array, which
 * CdbResultResponseBase sizes from Start and End. It then fills that array with a BlockCopy at the
 * field's offset. The bytes are copied raw, and no field is turned into a number here.
 */
using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のAD変換器の初期オフセット取得を実施します。
    /// </summary>
    internal class GetAd : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x34, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Vendor FC 34 with no parameters: the AD converter's trim and error values.
        /// </summary>
        public RequestData GetRequestCdbData()
        {
            try
            {
                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                // Five bytes cover offsets 0 to 4, ending with the ADC offset error at byte 4.
                requestData.AllocationLength = 5;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// Bytes 0 to 1 hold the result, byte 2 the V14 trim, byte 3 the ADC gain error, byte 4 the ADC
        /// offset error.
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();
                Buffer.BlockCopy(resCdbData, responseData.ResultData.Start, responseData.ResultData.ResultData, 0, responseData.ResultData.ResultData.Length);
                // Each one-byte field reads ResultData.Length. The first read creates a 1-byte
                // array, since Start equals End.
                Buffer.BlockCopy(resCdbData, responseData.V14TrimData.Start, responseData.V14TrimData.ResultData, 0, responseData.V14TrimData.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.AdcGainErrorData.Start, responseData.AdcGainErrorData.ResultData, 0, responseData.AdcGainErrorData.ResultData.Length);
                // Offset 4 is the last byte, so a reply of four bytes or fewer makes this copy
                // throw. The resulting JigCustomException discards the fields already filled.
                Buffer.BlockCopy(resCdbData, responseData.AdcOffsetErrorData.Start, responseData.AdcOffsetErrorData.ResultData, 0, responseData.AdcOffsetErrorData.ResultData.Length);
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

            public V14TrimResponseData V14TrimData { get; set; } = new V14TrimResponseData();

            public AdcGainErrorResponseData AdcGainErrorData { get; set; } = new AdcGainErrorResponseData();

            public AdcOffsetErrorResponseData AdcOffsetErrorData { get; set; } = new AdcOffsetErrorResponseData();
        }

        /// <summary>
        /// Start equals End, so the field holds exactly one byte.
        /// </summary>
        internal sealed class V14TrimResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (2); } }
            public override int End { get { return (2); } }
        }
        /// <summary>
        /// Byte 3 only, between the trim and the offset error.
        /// </summary>
        internal sealed class AdcGainErrorResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (3); } }
            public override int End { get { return (3); } }
        }
        /// <summary>
        /// Byte 4, the last byte the request asks for.
        /// </summary>
        internal sealed class AdcOffsetErrorResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (4); } }
            public override int End { get { return (4); } }
        }
    }
}
