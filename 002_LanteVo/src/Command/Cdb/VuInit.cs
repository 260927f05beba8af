using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のVUコマンド受付許可を実施します。
    /// </summary>
    internal class VuInit : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。[2]は送るCDB（First, Second, Permit）の番号です。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// 受付許可のCDB: First then Second opens the vendor commands; Permit opens them at once.
        /// </summary>
        public enum CdbName
        {
            First = 0x01,
            Second = 0x02,
            Permit = 0x03,
        }

        public RequestData GetRequestCdbData(CdbName name)
        {
            try
            {
                this.command[2] = (byte)name;
                RequestData requestData = this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, NonData);
                requestData.AllocationLength = 0;
                return requestData;
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }

        public sealed class RequestData : CdbRequestBase
        {
        }
    }
}
