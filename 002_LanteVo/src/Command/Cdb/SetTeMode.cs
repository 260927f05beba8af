/*
 * Switches the TE mode between DPP and MPP. The caller sets an ActionType and a ModeType.
 * GetRequestCdbData casts both enums into bytes 2 and 3 of the instance's command array and asks
 * for an answer the size of a result. ExtractResponseCdbData copies that answer into Result.
 */
using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のTEモード（DPP/MPP）設定を実施します。
    /// </summary>
    internal class SetTeMode : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。[2]以降はパラメータ設定による変動部分です。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x58, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Vendor FC 58: byte 2 the action, byte 3 the TE mode. The drive answers the 2-byte result.
        /// </summary>
        public RequestData GetRequestCdbData(RequestData req)
        {
            try
            {
                // The casts pass the raw enum values, so an undefined value such as (ModeType)5
                // goes out as 05 without a check.
                this.command[2] = (byte)req.Action;
                this.command[3] = (byte)req.Mode;

                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                // Only the result comes back, so the allocation length is the result's size.
                requestData.AllocationLength = VuResultResponseData.Length;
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
                Buffer.BlockCopy(resCdbData, responseData.Result.Start, responseData.Result.ResultData, 0, responseData.Result.ResultData.Length);
                return responseData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        public sealed class RequestData : CdbRequestBase
        {
            public enum ActionType : byte
            {
                /// <summary>
                /// The only action defined, sent as 01.
                /// </summary>
                SetTeMode = 0x01,
            }

            public enum ModeType : byte
            {
                /// <summary>
                /// Written to byte 3: Dpp goes out as 00 and Mpp as 01.
                /// </summary>
                Dpp = 0x00,
                Mpp = 0x01,
            }

            /// <summary>
            /// An unset Action is 0, which is not a defined ActionType, so the caller must set it.
            /// </summary>
            public ActionType Action { get; set; }

            /// <summary>
            /// An unset Mode is 0, which is Dpp.
            /// </summary>
            public ModeType Mode { get; set; }
        }

        public sealed class ResponseData : CdbResponseData
        {
            public VuResultResponseData Result { get; } = new VuResultResponseData();
        }
    }
}
