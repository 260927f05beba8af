using System;

namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDB（コマンド記述ブロック）コマンドの基底クラスです。
    /// Each command builds its CDB bytes and hands them, with the ATAPI protocol of its data phase,
    /// to the console's TransportDriveAtapiCommand.
    /// </summary>
    internal abstract class CdbBase
    {
        /// <summary>ATAPI protocol: no data phase, only the status comes back.</summary>
        public const int NonData = 0;

        /// <summary>ATAPI protocol: the drive returns data (AllocationLength bytes at most).</summary>
        public const int DataIn = 1;

        /// <summary>ATAPI protocol: the host sends TransferData to the drive.</summary>
        public const int DataOut = 2;

        /// <summary>
        /// Fills the request with a copy of the CDB bytes and the protocol of its data phase.
        /// </summary>
        protected T CreateRequestCdbData<T>(T request, byte[] command, int protocol) where T : CdbRequestBase
        {
            request.CdbData = (byte[])command.Clone();
            request.AttapiProtocol = protocol;
            return request;
        }
    }
}
