/*
 * Builds the six-byte request block for a drive stop, start, eject or loading operation.
 * GetRequestCdbData writes the IMMED byte and the operation code into the template and passes it
 * to the CdbBase helper as a no-data transfer. The Stop, Start, Eject and Loading properties
 * supply the codes a caller puts in RequestData.Operation.
 */
using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のドライブ操作を実施します。
    /// </summary>
    internal class DiscOperation : CdbBase
    {
        /// <summary>
        /// 戻りのACKサイズ（Byte）
        /// </summary>
        private const int AllocationLength = 4;

        /// <summary>
        /// CDBコマンドを表します。[1]以降はパラメータ設定による変動部分です。
        /// </summary>
        private byte[] command = new byte[] { 0x1b, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// インスタンスを生成します。
        /// </summary>
        public DiscOperation()
        {

        }

        /// <summary>
        /// These four properties return 0x00 for Stop, 0x01 for Start, 0x02 for Eject and 0x03 for
        /// Loading, and GetRequestCdbData places the chosen code in command byte 4.
        /// </summary>
        public byte Stop
        {
            get
            {
                return (0x00);
            }
        }

        public byte Start
        {
            get
            {
                return (0x01);
            }
        }

        public byte Eject
        {
            get
            {
                return (0x02);
            }
        }

        public byte Loading
        {
            get
            {
                return (0x03);
            }
        }


        /// <summary>
        /// Only bytes 1 and 4 are overwritten. Because the array is a field, those bytes keep the
        /// last request's values until the next call. The command is created with NonData and then
        /// given the AllocationLength of 4.
        /// </summary>
        public RequestData GetRequestCdbData(RequestData req)
        {
            try
            {
                this.command[1] = req.Immed;
                this.command[4] = req.Operation;

                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, NonData);
                requestData.AllocationLength = AllocationLength;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// CDBコマンドで求められた検査結果データを戻り値データから抽出し、RESPONSEデータのクラス型に編集します。
        /// </summary>
        /// <param name="resCdbData"></param>
        /// <returns></returns>
        public ResponseData ExtractResponseCdbData(byte[] resCdbData)
        {
            // Returns a new, empty ResponseData without reading resCdbData, so a null reply or one
            // of any length is accepted.
            return new ResponseData();
        }

        /// <summary>
        /// CDB（コマンド記述ブロック）を構成するParameter Listのサブクラスを定義します。
        /// </summary>
        public sealed class RequestData : CdbRequestBase
        {
            #region プロパティ
            /// <summary>
            /// IMMED
            /// </summary>
            public byte Immed { get; set; }

            /// <summary>
            /// Eject & Loading & Start & Stop
            /// </summary>
            public byte Operation { get; set; }
            #endregion
        }

        public sealed class ResponseData : CdbResponseData
        {
            public ResponseData()
            {
            }
        }
    }
}
