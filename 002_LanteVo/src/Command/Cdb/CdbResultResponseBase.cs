namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// One field of a drive reply: Start and End are inclusive byte offsets into the reply, and
    /// ResultData holds the End - Start + 1 bytes copied from there.
    /// </summary>
    public abstract class CdbResultResponseBase
    {
        private byte[] resultData;

        public abstract int Start { get; }

        public abstract int End { get; }

        public byte[] ResultData
        {
            get { return this.resultData ?? (this.resultData = new byte[this.End - this.Start + 1]); }
            set { this.resultData = value; }
        }
    }
}
