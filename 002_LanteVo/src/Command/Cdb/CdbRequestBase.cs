namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// CDBコマンドのリクエストデータの基底クラスです: what DriveBase.CdbRequestToDiagRequest hands
    /// to the console.
    /// </summary>
    public class CdbRequestBase
    {
        /// <summary>CDB（コマンド記述ブロック）</summary>
        public byte[] CdbData { get; set; }

        /// <summary>ATAPI protocol of the data phase (CdbBase.NonData, DataIn or DataOut)</summary>
        public int? AttapiProtocol { get; set; }

        /// <summary>Bytes the drive may return (DataIn)</summary>
        public uint? AllocationLength { get; set; }

        /// <summary>Bytes sent to the drive (DataOut)</summary>
        public byte[] TransferData { get; set; }
    }
}
