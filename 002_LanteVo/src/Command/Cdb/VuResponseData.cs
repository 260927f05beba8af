namespace LanteVo.Command.Cdb
{
    /// <summary>
    /// Bytes 0 to 1 of a vendor (0xFC) command's reply: the result, "OK" (0x4F 0x4B) on success;
    /// the whole reply of the commands that answer only their result (Length bytes).
    /// </summary>
    internal sealed class VuResultResponseData : CdbResultResponseBase
    {
        public const int Length = 2;
        public override int Start { get { return (0); } }
        public override int End { get { return (Length - 1); } }
    }

    /// <summary>
    /// Bytes 2 to 3 of a vendor command's reply that reports an error code (0x0000 = no error).
    /// </summary>
    internal sealed class VuErrorCodeResponseData : CdbResultResponseBase
    {
        public override int Start { get { return (2); } }
        public override int End { get { return (3); } }
    }

    /// <summary>
    /// One field of the reply at the inclusive offsets given (for replies with many fields: ServoAdjust,
    /// GetSpecificVariable).
    /// </summary>
    internal sealed class Field : CdbResultResponseBase
    {
        private readonly int start;
        private readonly int end;

        public Field(int start, int end)
        {
            this.start = start;
            this.end = end;
        }

        public override int Start { get { return (this.start); } }
        public override int End { get { return (this.end); } }
    }
}
