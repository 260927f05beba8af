/*
 * Configures SocketClientBase and adds write and read helpers that frame messages with a fixed
 * terminator. DataWriteTerminateAsync appends the write terminator before calling DataWriteAsync,
 * and DataReadTerminateAsync strips the read terminator from what DataReadAsync returns. Both pass
 * JigCustomException through unchanged and wrap any other exception in one.
 */
using LanteVo.Common;
using System.Threading.Tasks;
using System.Security.Authentication;
using System;

namespace LanteVo
{
    class ProductionSystemCommand : SocketClientBase
    {
        readonly string writeTerminate = "@4VE/";
        /// <summary>
        /// The read terminator is the write terminator followed by 'a', the same character as
        /// WriteEndChar.
        /// </summary>
        readonly string readTerminate = $"@4VE/a";

        /// <summary>
        /// TLS 1.2 is chosen only when a certificate path is configured; a null or empty path gives
        /// SslProtocols.None.
        /// </summary>
        protected override SslProtocols SslProtocols { get => string.IsNullOrEmpty(JigFactoryIni.NetworkSettings.ProductionSystem.CertificatePath) ? SslProtocols.None : SslProtocols.Tls12; }

        protected override int WriteTimeout => (int)TimeSpan.FromSeconds(10).TotalMilliseconds;

        protected override int ReadTimeout => (int)TimeSpan.FromSeconds(10).TotalMilliseconds;

        protected override char WriteEndChar => 'a';

        protected override string ReadEndStr => readTerminate;

        protected override int ReadBufferSize => 4096;

        protected override string CertificateDataPath => JigFactoryIni.NetworkSettings.ProductionSystem.CertificatePath ?? string.Empty;

        protected override DataWriteDelegate DataWrite => BinaryDataWrite;

        // 60sec
        protected override int ReceiveTimeout => (int)TimeSpan.FromSeconds(60).TotalMilliseconds;

        public async Task DataWriteTerminateAsync(string cmd)
        {
            try
            {
                await DataWriteAsync(cmd + writeTerminate);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        public async Task<string> DataReadTerminateAsync()
        {
            try
            {
                // Replace removes every occurrence of the terminator, not only a trailing one.
                return (await DataReadAsync()).Replace(readTerminate, string.Empty);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
    }
}
