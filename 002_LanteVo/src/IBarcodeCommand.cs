using System.Threading.Tasks;
using LanteVo.Common;

namespace LanteVo
{
    /// <summary>
    /// Barcode Command
    /// </summary>
    public interface IBarcodeCommand
    {
        /// <summary>
        /// 接続
        /// </summary>
        /// <returns></returns>
        Task Connect();
        /// <summary>
        /// 接続(ポート指定）
        /// </summary>
        /// <returns></returns>
        Task Connect(string port);

        /// <summary>
        /// 終了
        /// </summary>
        /// <returns></returns>
        Task Disconnect();

        /// <summary>
        /// 書き込みControlCode指定 デフォルト(0x0D0A(<CR><LF>))
        /// </summary>
        /// <returns></returns>
        Task Write(string cmd);

        /// <summary>
        /// 書き込みControlCode指定
        /// </summary>
        /// <returns></returns>
        Task Write(string cmd, string endstr);

        /// <summary>
        /// スキャン
        /// </summary>
        /// <returns></returns>
        Task<string> Scan();

        /// <summary>
        /// シリアル読み込み(1行のみ)
        /// </summary>
        /// <returns></returns>
        Task<string> ReadOneLine();

        /// <summary>
        /// 連続読み込み対応
        /// </summary>
        /// <param name="okJudge"></param>
        /// <param name="ngJudge"></param>
        /// <param name="nonResTimeoutMs"></param>
        /// <param name="sysTimeoutMs"></param>
        /// <returns></returns>
        Task<string> Read(string okJudge, string ngJudge = null, int nonResTimeoutMs = 1000, int sysTimeoutMs = 5000);
    }
}
