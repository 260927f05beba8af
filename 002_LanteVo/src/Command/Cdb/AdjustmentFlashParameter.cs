/*
 * Builds the fixed vendor FC 11 request that has the drive expand its adjustment parameters. The
 * command bytes never change, so each call returns an equal request.
 */
using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）のOPデータ内展（V-EEPROMの調整パラメータ展開）を実施します（ベンダーコマンド FC 11）。
    /// </summary>
    internal class AdjustmentFlashParameter : CdbBase
    {
        private byte[] command = new byte[] { 0xfc, 0x11, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public AdjustmentFlashParameter()
        {

        }

        /// <summary>No data phase: the caller only waits for the command to finish.</summary>
        public RequestData GetRequestCdbData()
        {
            try
            {
                // NonData leaves AllocationLength unset, since no reply data is read.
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
