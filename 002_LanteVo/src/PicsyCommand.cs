/*
 * Configures SocketClientBase for TLS 1.2, with replies ending at the closing id-info tag, a
 * 4096-byte buffer and a 60-second receive timeout.
 */
using LanteVo.Common;
using System.Security.Authentication;
using System;

namespace LanteVo
{
    class PicsyCommand : SocketClientBase
    {
        protected override SslProtocols SslProtocols => SslProtocols.Tls12;

        protected override int WriteTimeout => (int)TimeSpan.FromSeconds(10).TotalMilliseconds;

        protected override int ReadTimeout => (int)TimeSpan.FromSeconds(10).TotalMilliseconds;

        protected override char WriteEndChar => (char)0x0A;

        protected override string ReadEndStr => "</id-info>";

        protected override int ReadBufferSize => 4096;

        /// <summary>
        /// A null stored path falls back to the ini setting, but an empty one does not, because ??
        /// checks only for null.
        /// </summary>
        protected override string CertificateDataPath => JigStoreCmdResponse.Picsy.CertificatePath.Data ?? JigFactoryIni.NetworkSettings.Picsy.CertificatePath;

        /// <summary>
        /// Uses ByteDataWrite, whereas the other socket commands use BinaryDataWrite.
        /// </summary>
        protected override DataWriteDelegate DataWrite => ByteDataWrite;

        // 60sec
        protected override int ReceiveTimeout => (int)TimeSpan.FromSeconds(60).TotalMilliseconds;
    }
}
