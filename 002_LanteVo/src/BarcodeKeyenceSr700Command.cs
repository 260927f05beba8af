/*
 * Drives a barcode reader over a socket connection provided by SocketClientBase. The settings
 * overridden below select no SSL protocol, 3000 ms write and read timeouts, a 5000 ms receive
 * timeout and a 128-byte read buffer, and route writes through ByteDataWrite. A carriage return
 * serves as both the command terminator and the reply terminator. Connect takes the address and
 * port from the JigFactoryIni network settings, and Scan then sends LON, reads a reply and returns
 * its last line. Each public method lets a JigCustomException pass through and wraps any other
 * exception in one, so callers see a single exception type.
 */
namespace LanteVo
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;

    internal class BarcodeKeyenceSr700Command : SocketClientBase, IBarcodeCommand
    {
        /// <summary>
        /// Socket通信 SSL Protocols <br/>
        /// </summary>
        protected override System.Security.Authentication.SslProtocols SslProtocols => System.Security.Authentication.SslProtocols.None;

        /// <summary>
        /// Socket通信 書き込みタイムアウト[ms] <br/>
        /// </summary>
        protected override int WriteTimeout => 3000;

        /// <summary>
        /// Socket通信 読み込みタイムアウト[ms] <br/>
        /// </summary>
        protected override int ReadTimeout => 3000;

        /// <summary>
        /// Socket通信 コマンド送信の際の終端文字 <br/>
        /// </summary>
        protected override char WriteEndChar => '\r';

        /// <summary>
        /// Socket通信 コマンド送信の際の終端文字列 <br/>
        /// </summary>
        protected override string ReadEndStr => this.WriteEndChar.ToString();

        /// <summary>
        /// Socket通信 通信読み取り時のバッファサイズ <br/>
        /// </summary>
        protected override int ReadBufferSize => 128;

        /// <summary>
        /// Socket通信 証明書データパス <br/>
        /// </summary>
        protected override string CertificateDataPath => string.Empty;

        /// <summary>
        /// Socket通信 受信時のタイムアウト <br/>
        /// </summary>
        protected override int ReceiveTimeout => 5000;

        /// <summary>
        /// Socket通信 データの書き込み処理に渡す関数ポインタ <br/>
        /// </summary>
        protected override DataWriteDelegate DataWrite => new DataWriteDelegate(this.ByteDataWrite);

        public async Task Connect()
        {
            try
            {
                // The address and port are read from the Barcode entry of
                // JigFactoryIni.NetworkSettings on every call. They are not stored in this class.
                var barcodeData = Common.JigFactoryIni.NetworkSettings.Barcode;
                await this.Connect(barcodeData.Ip, barcodeData.Port, true);
            }
            catch (Common.JigCustomException)
            {
                // An exception that is already a JigCustomException is rethrown as it is, so it is
                // not nested inside another one. The same pair of catches recurs in every method
                // of this class.
                throw;
            }
            catch (Exception ex)
            {
                throw new Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// 予期せぬ動作防止でポートありの接続方法は削除 <br/>
        /// </summary>
        public Task Connect(string port)
        {
            try
            {
                throw new System.NotImplementedException();
            }
            catch (Common.JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new Common.JigCustomException(ex);
            }
        }

        public async Task Disconnect()
        {
            try
            {
                // The base Disconnect is called synchronously. Awaiting Task.Delay(0) completes at
                // once and only gives this async method something to await.
                base.Disconnect();
                await Task.Delay(0);
            }
            catch (Common.JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// 未実装 <br/>
        /// </summary>
        /// <param name="okJudge">応答判定用の正規表現文字列(OK)</param>
        /// <param name="ngJudge">応答判定用の正規表現文字列(NG)</param>
        /// <param name="nonResTimeoutMs">非応答時間 [ms]</param>
        /// <param name="sysTimeoutMs">システムタイムアウト時間 [ms]<br/>
        /// この時間が経過すると、以降の判定に関係なくタイムアウトエラー</param>
        public Task<string> Read(string okJudge, string ngJudge = null, int nonResTimeoutMs = 1000, int sysTimeoutMs = 5000)
        {
            try
            {
                throw new System.NotImplementedException();
            }
            catch (Common.JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// 改行があるまで Read <br/>
        /// </summary>
        public Task<string> ReadOneLine()
        {
            try
            {
                throw new System.NotImplementedException();
            }
            catch (Common.JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new Common.JigCustomException(ex);
            }
        }

        public async Task<string> Scan()
        {
            try
            {
                const string laserOnCommand = "LON";
                const string laserOffCommand = "LOFF";

                // This inner try exists only to send LOFF when a step of the scan throws. A
                // successful scan returns without sending it.
                try
                {
                    // Laser ON
                    await this.DataWriteAsync(laserOnCommand);

                    // Scan Res
                    string readLine = await this.DataReadAsync();
                    // Example: the reply "A1234\r" splits to ["A1234"], and "OLD\rA1234\r" splits
                    // to ["OLD","A1234"]; in both cases Last gives "A1234". A reply made only of
                    // terminators gives an empty array, so Last throws InvalidOperationException,
                    // which takes the LOFF path below.
                    var aa = readLine.Split(new string[] { this.ReadEndStr }, StringSplitOptions.RemoveEmptyEntries);
                    return aa.Last();
                }
                catch
                {
                    // Laser OFF
                    await this.DataWriteAsync(laserOffCommand);
                    // If writing LOFF itself throws, that new exception leaves in place of the
                    // original. Otherwise the original is rethrown and then wrapped by the outer
                    // catch unless it is already a JigCustomException.
                    throw;
                }
            }
            catch (Common.JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// 未実装 <br/>
        /// </summary>
        public Task Write(string cmd)
        {
            try
            {
                throw new System.NotImplementedException();
            }
            catch (Common.JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new Common.JigCustomException(ex);
            }
        }

        /// <summary>
        /// 未実装 <br/>
        /// </summary>
        public Task Write(string cmd, string endstr)
        {
            try
            {
                throw new System.NotImplementedException();
            }
            catch (Common.JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new Common.JigCustomException(ex);
            }
        }
    }
}
