/*
 * Configures SocketClientBase for a newline-delimited link with no certificate, 10-second write
 * and read timeouts, a 30-second receive timeout and a 512-byte read buffer; these settings match
 * SmallDiagCommand's.
 */
using System.Security.Authentication;
using LanteVo.Common;
using System;

namespace LanteVo
{
    class DiagCommand : SocketClientBase
    {
        protected override SslProtocols SslProtocols => SslProtocols.None;

        protected override int WriteTimeout => (int)TimeSpan.FromSeconds(10).TotalMilliseconds;

        protected override int ReadTimeout => (int)TimeSpan.FromSeconds(10).TotalMilliseconds;

        /// <summary>
        /// Character 0x0A is the same newline that ReadEndStr expects.
        /// </summary>
        protected override char WriteEndChar => (char)0x0A;

        protected override string ReadEndStr => "\n";

        protected override int ReadBufferSize => 512;

        protected override string CertificateDataPath => string.Empty;

        protected override DataWriteDelegate DataWrite => BinaryDataWrite;

        // 30sec
        protected override int ReceiveTimeout => (int)TimeSpan.FromSeconds(30).TotalMilliseconds;
    }
}
