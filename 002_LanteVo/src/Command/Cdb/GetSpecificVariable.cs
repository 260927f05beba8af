using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）の特定変数取得を実施します。
    /// </summary>
    internal class GetSpecificVariable : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。[2]以降はパラメータ設定による変動部分です。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x33, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Vendor FC 33: byte 2 the variable type. The reply holds the result and then the
        /// variable's data from byte 2, laid out by its type.
        /// </summary>
        public RequestData GetRequestCdbData(RequestData req)
        {
            try
            {
                this.command[2] = (byte)req.VariableType;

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
        /// Copies every field; which of them mean anything depends on the variable type asked
        /// for (TI2060Status: bytes 2 to 3 the write/read check flag; FbsaCalResult: per layer
        /// L0, L1, L2 one signed FB byte and two SA bytes, high byte first, fine from byte 2,
        /// rough from byte 11).
        /// </summary>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            try
            {
                ResponseData r = new ResponseData();
                foreach (CdbResultResponseBase field in new CdbResultResponseBase[] {
                    r.ResultData, r.ResultWriteReadCheckFlag,
                    r.ResultFbAdjustL0, r.ResultSaAdjustL0, r.ResultFbAdjustL1, r.ResultSaAdjustL1, r.ResultFbAdjustL2, r.ResultSaAdjustL2,
                    r.ResultFbRoughAdjustL0, r.ResultSaRoughAdjustL0, r.ResultFbRoughAdjustL1, r.ResultSaRoughAdjustL1, r.ResultFbRoughAdjustL2, r.ResultSaRoughAdjustL2 })
                {
                    Buffer.BlockCopy(resCdbData, field.Start, field.ResultData, 0, field.ResultData.Length);
                }
                return r;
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
            /// <summary>
            /// 変数タイプ
            /// </summary>
            public enum VariableTypeT : byte
            {
                FbsaCalResult = 0x01,
                TI2060Status = 0x02,
            }

            /// <summary>
            /// 変数タイプ
            /// </summary>
            public VariableTypeT VariableType { get; set; }
        }

        public sealed class ResponseData : CdbResponseData
        {
            public Field ResultData { get; set; } = new Field(0, 1);
            public Field ResultWriteReadCheckFlag { get; set; } = new Field(2, 3);
            public Field ResultFbAdjustL0 { get; set; } = new Field(2, 2);
            public Field ResultSaAdjustL0 { get; set; } = new Field(3, 4);
            public Field ResultFbAdjustL1 { get; set; } = new Field(5, 5);
            public Field ResultSaAdjustL1 { get; set; } = new Field(6, 7);
            public Field ResultFbAdjustL2 { get; set; } = new Field(8, 8);
            public Field ResultSaAdjustL2 { get; set; } = new Field(9, 10);
            public Field ResultFbRoughAdjustL0 { get; set; } = new Field(11, 11);
            public Field ResultSaRoughAdjustL0 { get; set; } = new Field(12, 13);
            public Field ResultFbRoughAdjustL1 { get; set; } = new Field(14, 14);
            public Field ResultSaRoughAdjustL1 { get; set; } = new Field(15, 16);
            public Field ResultFbRoughAdjustL2 { get; set; } = new Field(17, 17);
            public Field ResultSaRoughAdjustL2 { get; set; } = new Field(18, 19);
        }
    }
}
