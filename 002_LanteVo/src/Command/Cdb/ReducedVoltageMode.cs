using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）の低電圧モード設定を実施します: the loader motor runs at the given
    /// percentage of its voltage.
    /// </summary>
    internal class ReducedVoltageMode : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。[2]はパラメータ設定による変動部分です（電圧率 %）。
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x23, 0x64, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public ReducedVoltageMode()
        {
        }

        /// <param name="rate">Voltage rate in percent (100: full voltage).</param>
        public RequestData GetRequestCdbData(byte rate)
        {
            try
            {
                this.command[2] = rate;
                return this.CreateRequestCdbData<RequestData>(new RequestData(), this.command, NonData);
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
