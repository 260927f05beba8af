/*
 * Builds the request that sets the spindle control mode. The command is fixed, with byte 2 set to
 * 01. It is built with NonData rather than DataIn, and the class defines no response type or
 * extraction method.
 */
using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のスピンドル制御設定を実施します: puts the spindle in FT mode.
    /// </summary>
    internal class SetSpindleCtrl : CdbBase
    {
        /// <summary>
        /// CDBコマンドを表します。[2] 0x01: FT mode.
        /// </summary>
        private byte[] command = new byte[] { 0xfc, 0x24, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public SetSpindleCtrl()
        {
        }

        public RequestData GetRequestCdbData()
        {
            try
            {
                // Each call builds a new RequestData from the same unchanged command bytes. Any
                // exception is rethrown as JigCustomException.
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
