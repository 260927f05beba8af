/*
 * Reads the status of the last BCA read with vendor FC 37 and splits the five-byte reply into
 * three one-byte fields. The request carries fixed command bytes. Reply bytes 2, 3 and 4 are each
 * copied raw into their own field's array, sized from that field's Start and End.
 */
using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のBCAリードステータス取得を実施します。
    /// </summary>
    internal class GetBcaReadStatus : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x37, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Vendor FC 37 with no parameters: how the last BCA read went.
        /// </summary>
        public RequestData GetRequestCdbData()
        {
            try
            {
                // Nothing writes into the command array, so every request built here has the same
                // CDB bytes.
                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                // Five bytes reach offset 4, the last field read.
                requestData.AllocationLength = 5;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// Bytes 0 to 1 hold the result, byte 2 the BCA read status, byte 3 the read retries, byte 4 the
        /// number of the AFE Heroic setting in use.
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();
                // ResponseData has no result field, so bytes 0 to 1 are not copied and stay only
                // in resCdbData.
                Buffer.BlockCopy(resCdbData, responseData.BCAReadStatus.Start, responseData.BCAReadStatus.ResultData, 0, responseData.BCAReadStatus.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.ReadRetryTimes.Start, responseData.ReadRetryTimes.ResultData, 0, responseData.ReadRetryTimes.ResultData.Length);
                // A reply of fewer than five bytes makes this copy throw, and the whole call fails
                // with JigCustomException.
                Buffer.BlockCopy(resCdbData, responseData.AFEHeroicSettingNumber.Start, responseData.AFEHeroicSettingNumber.ResultData, 0, responseData.AFEHeroicSettingNumber.ResultData.Length);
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
        /// Each property starts with its own field object, so ExtractResponseCdbData can copy into
        /// it without any setup.
        /// </summary>
        public sealed class ResponseData : CdbResponseData
        {
            public BcaReadStatusResponseData BCAReadStatus { get; set; } = new BcaReadStatusResponseData();

            public ReadRetryTimesResponseData ReadRetryTimes { get; set; } = new ReadRetryTimesResponseData();

            public AfeHeroicSettingNumberResponseData AFEHeroicSettingNumber { get; set; } = new AfeHeroicSettingNumberResponseData();
        }

        /// <summary>
        /// Start equals End, so each of these fields is one byte.
        /// </summary>
        internal sealed class BcaReadStatusResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (2); } }
            public override int End { get { return (2); } }
        }
        internal sealed class ReadRetryTimesResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (3); } }
            public override int End { get { return (3); } }
        }
        /// <summary>
        /// Byte 4 matches the AllocationLength of 5.
        /// </summary>
        internal sealed class AfeHeroicSettingNumberResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (4); } }
            public override int End { get { return (4); } }
        }
    }
}
