using System.Linq;

namespace LanteVo.Common
{
    public static partial class JigExtensions
    {
        /// <summary>ビッグエンディアンのバイト配列（4バイト以下）を符号なし整数にする。(例: {0x01, 0x00} -> 256)</summary>
        public static uint ToUInt32(this byte[] data) => data.Aggregate(0u, (value, b) => value << 8 | b);
    }
}
