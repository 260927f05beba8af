using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のローディングデータ取得を実施します: the last load and eject times
    /// and the loader's switch flags.
    /// </summary>
    internal class GetLoadingData : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。[2]以降はパラメータ設定による変動部分です。
        /// [2] eject time type, [3]-[4] allocation length (big-endian).
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x20, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public GetLoadingData()
        {
        }

        /// <summary>
        /// Which eject time the drive reports in EjectTime.
        /// </summary>
        public enum EjectTimeType : byte
        {
            /// <summary>Time the eject motor was driven.</summary>
            EjectMotorDriveTime = 0x00,
        }

        public RequestData GetRequestCdbData(EjectTimeType ejectTimeType, uint allocationLength)
        {
            try
            {
                this.command[2] = (byte)ejectTimeType;
                this.command[3] = (byte)(allocationLength >> 8);
                this.command[4] = (byte)allocationLength;

                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, DataIn);
                requestData.AllocationLength = allocationLength;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// Bytes 0 to 1 hold the result, 2 to 3 the load time and 4 to 5 the eject time (big-endian,
        /// 10 ms units), byte 6 the flags (bit 7 DiscOut SW, 6 DiscIn SW, 5 Chuck SW, 4 Eject SW,
        /// 3 Chkmiss, 2 DiscOut mask, 1 DiscIn mask, 0 chk mask).
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData responseData = new ResponseData();
                Buffer.BlockCopy(resCdbData, responseData.LoadTime.Start, responseData.LoadTime.ResultData, 0, responseData.LoadTime.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.EjectTime.Start, responseData.EjectTime.ResultData, 0, responseData.EjectTime.ResultData.Length);
                Buffer.BlockCopy(resCdbData, responseData.Flags.Start, responseData.Flags.ResultData, 0, responseData.Flags.ResultData.Length);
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
                this.LoadTime = new LoadTimeResponseData();
                this.EjectTime = new EjectTimeResponseData();
                this.Flags = new FlagsResponseData();
            }

            public LoadTimeResponseData LoadTime { get; set; }

            public EjectTimeResponseData EjectTime { get; set; }

            public FlagsResponseData Flags { get; set; }
        }

        internal sealed class LoadTimeResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (2); } }
            public override int End { get { return (3); } }
        }
        internal sealed class EjectTimeResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (4); } }
            public override int End { get { return (5); } }
        }
        internal sealed class FlagsResponseData : CdbResultResponseBase
        {
            public override int Start { get { return (6); } }
            public override int End { get { return (6); } }
        }
    }
}
