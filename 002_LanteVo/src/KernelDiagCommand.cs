/*
 * Configures a socket client for kernel diagnostics by overriding SocketClientBase settings, and
 * it adds no behavior of its own. It selects no SSL protocol and no certificate path, and writes
 * through BinaryDataWrite, ending each write with LF. It treats LF as the end of received data and
 * uses a 512-size read buffer. Write and read timeouts are 10 s each, and the receive timeout is
 * 30 s.
 */
#region Using directives

using System.Net.Sockets;
using System.Security.Authentication;
using LanteVo.Common;

#endregion Using directives

namespace LanteVo
{
    /// <summary>
    /// KernelDiagCommand
    /// </summary>
    internal class KernelDiagCommand : SocketClientBase
    {
        #region Constructor

        /// <summary>
        /// KernelDiagCommand
        /// </summary>
        public KernelDiagCommand() { }

        #endregion Constructor

        #region Protected Property

        /// <summary>
        /// 暗号化プロトコル
        /// </summary>
        protected override SslProtocols SslProtocols
        {
            get
            {
                return SslProtocols.None;
            }
        }

        /// <summary>
        /// 送信タイムアウト(ミリ秒)
        /// </summary>
        protected override int WriteTimeout
        {
            get
            {
                return 10000;
            }
        }

        /// <summary>
        /// 待機タイムアウト(ミリ秒)
        /// </summary>
        protected override int ReadTimeout
        {
            get
            {
                return 10000;
            }
        }

        /// <summary>
        /// 送信終了時の文字
        /// </summary>
        protected override char WriteEndChar
        {
            get
            {
                return '\n';
            }
        }

        /// <summary>
        /// 取得データの終了文字
        /// </summary>
        protected override string ReadEndStr
        {
            get
            {
                // Matches WriteEndChar, so requests and replies are both delimited by a single
                // newline.
                return "\n";
            }
        }

        /// <summary>
        /// バッファサイズ
        /// </summary>
        protected override int ReadBufferSize
        {
            get
            {
                return 512;
            }
        }

        /// <summary>
        /// 証明書のパス
        /// </summary>
        protected override string CertificateDataPath
        {
            get
            {
                // Left empty, alongside the SslProtocols.None setting above.
                return string.Empty;
            }
        }

        /// <summary>
        /// データ送信デリゲート
        /// </summary>
        protected override DataWriteDelegate DataWrite
        {
            get
            {
                return BinaryDataWrite;
            }
        }

        /// <summary>
        /// Receive timeout
        /// </summary>
        protected override int ReceiveTimeout
        {
            get
            {
                // Set separately from ReadTimeout; at 30000 ms it is three times the 10000 ms read
                // and write limits.
                return 30000;
            }
        }

        #endregion Protected Property
    }
}
