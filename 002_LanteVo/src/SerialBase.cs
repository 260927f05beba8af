using LanteVo.Common;
using LanteVo.Common.XMODEM_FullDotNET;
using System;
using System.IO;
using System.IO.Ports;
using System.Threading.Tasks;

namespace LanteVo
{
    /// <summary>
    /// シリアル通信の基礎クラス <br/>
    /// Subclasses open and close the port through Open and Close from their Connect and
    /// Disconnect, and read and write through SerialPort.
    /// </summary>
    public abstract class SerialBase
    {
        #region Abstract Properties

        /// <summary>
        /// シリアル設定のキー名
        /// </summary>
        protected abstract string KeyName { get; }

        /// <summary>
        /// 設定されたポート名
        /// </summary>
        protected abstract string PortName { get; }

        #endregion

        #region Properties

        /// <summary>
        /// 使用中のシリアルポート <br/>
        /// null until the first Open; after Close it stays as a closed port.
        /// </summary>
        protected JigSerialPort SerialPort { get; private set; }

        #endregion

        /// <summary>
        /// シリアルポート <br/>
        /// ReadExisting returns at once with what is buffered, as on the .NET Framework, so the
        /// subclasses' polling loops work alike everywhere: Mono's own ReadExisting waits up to
        /// ReadTimeout for data when nothing is buffered, then throws TimeoutException.
        /// </summary>
        protected class JigSerialPort : System.IO.Ports.SerialPort
        {
            public JigSerialPort(string portName, int baudRate) : base(portName, baudRate)
            {
            }

            /// <summary>
            /// 受信済みのデータを読み取る(未受信なら空文字列)
            /// </summary>
            public new string ReadExisting()
            {
                // BytesToRead throws on a closed port, as ReadExisting does.
                return BytesToRead > 0 ? base.ReadExisting() : string.Empty;
            }
        }

        #region Abstract Methods

        /// <summary>
        /// 接続確立
        /// </summary>
        public abstract Task Connect();

        /// <summary>
        /// 接続終了
        /// </summary>
        public abstract Task Disconnect();

        #endregion

        private static class Message
        {
            public static class Warning
            {
                public static void AlreadyOpenReOpen(string key, string port)
                {
                    JigLogManager.Instance.SetWarnAsync($"Try to open serial port, But already opened. Play to ReOpen. / Key : {key} / Port : {port}");
                }

                public static void AlreadyClose(string key)
                {
                    JigLogManager.Instance.SetWarnAsync($"Try to close serial port, But already closed. / Key : {key}");
                }
            }

            public static class Info
            {
                public static void SerialOpening(string key, string port, int baudRate)
                {
                    JigLogManager.Instance.SetInfoAsync($"Serial port opening. / Key : {key} / Port : {port} / BaudRate : {baudRate}");
                }

                public static void SerialClosing(string key, string port)
                {
                    JigLogManager.Instance.SetInfoAsync($"Serial port closing. / Key : {key} / Port : {port}");
                }

                public static void BaudrateChanging(string key, string port, int from, int to)
                {
                    JigLogManager.Instance.SetInfoAsync($"Serial port baudrate changing. / Key : {key} / Port : {port} / BaudRate : {from} -> {to}");
                }

                public static void XmodemTransferStart(string key, string port, string filePath, int length, Variants mode)
                {
                    JigLogManager.Instance.SetInfoAsync($"Xmodem transfer start. / Key : {key} / Port : {port} / File : {filePath} / Size : {length} / Mode : {mode}");
                }

                public static void XmodemTransferEnd(string key)
                {
                    JigLogManager.Instance.SetInfoAsync($"Xmodem transfer end. / Key : {key}");
                }
            }

            public static class Debug
            {
                public static void SerialOpened(string key)
                {
                    JigLogManager.Instance.SetDebugAsync($"Serial port opened. / Key : {key}");
                }

                public static void SerialClosed(string key)
                {
                    JigLogManager.Instance.SetDebugAsync($"Serial port closed. / Key : {key}");
                }
            }
        }

        /// <summary>
        /// シリアルポートを開く <br/>
        /// A null setting keeps the SerialPort default (8 data bits, no parity, one stop bit, no
        /// handshake). A port that is still open is closed first, so Open also serves as a reopen.
        /// </summary>
        /// <param name="portName">ポート名</param>
        /// <param name="baudRate">ボーレート</param>
        /// <param name="dataBits">データビット</param>
        /// <param name="parity">パリティ</param>
        /// <param name="stopBits">ストップビット</param>
        /// <param name="handshake">ハンドシェイク</param>
        /// <param name="timeoutMs">読み書きのタイムアウト(ms)</param>
        protected async Task Open(string portName, int baudRate, int? dataBits = null, Parity? parity = null, StopBits? stopBits = null, Handshake? handshake = null, int timeoutMs = System.IO.Ports.SerialPort.InfiniteTimeout)
        {
            try
            {
                if (SerialPort != null)
                {
                    if (SerialPort.IsOpen)
                    {
                        Message.Warning.AlreadyOpenReOpen(KeyName, SerialPort.PortName);
                        SerialPort.Close();
                    }
                    SerialPort.Dispose();
                    SerialPort = null;
                }

                Message.Info.SerialOpening(KeyName, portName, baudRate);

                var serialPort = new JigSerialPort(portName, baudRate);
                if (dataBits.HasValue) serialPort.DataBits = dataBits.Value;
                if (parity.HasValue) serialPort.Parity = parity.Value;
                if (stopBits.HasValue) serialPort.StopBits = stopBits.Value;
                if (handshake.HasValue) serialPort.Handshake = handshake.Value;
                serialPort.ReadTimeout = timeoutMs;
                serialPort.WriteTimeout = timeoutMs;

                // Kept only once it is open, so a failed Open leaves SerialPort null.
                serialPort.Open();
                SerialPort = serialPort;

                Message.Debug.SerialOpened(KeyName);
                await Task.Delay(0);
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

        /// <summary>
        /// シリアルポートを閉じる <br/>
        /// A port that was never opened or is already closed is only logged.
        /// </summary>
        /// <param name="timeoutMs">クローズ完了待ちのタイムアウト(ms)</param>
        protected async Task Close(int timeoutMs = System.IO.Ports.SerialPort.InfiniteTimeout)
        {
            try
            {
                if (SerialPort == null || !SerialPort.IsOpen)
                {
                    Message.Warning.AlreadyClose(KeyName);
                    return;
                }

                Message.Info.SerialClosing(KeyName, SerialPort.PortName);

                // Closing can hang on some drivers, so it runs on its own task and is waited for
                // at most timeoutMs.
                var serialPort = SerialPort;
                var closeTask = Task.Run(() => serialPort.Close());
                if (await Task.WhenAny(closeTask, Task.Delay(timeoutMs)) != closeTask)
                {
                    throw new TimeoutException($"Serial port close timeout. / Key : {KeyName} / Port : {serialPort.PortName}");
                }
                await closeTask;

                Message.Debug.SerialClosed(KeyName);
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

        /// <summary>
        /// ボーレートを変更する <br/>
        /// The open port takes the new speed at once. The setting is not changed, so the next
        /// Connect opens at the configured speed again.
        /// </summary>
        /// <param name="baudrate">ボーレート</param>
        protected async Task BaudrateChange(int baudrate)
        {
            try
            {
                ThrowIfSerialNotOpened();

                Message.Info.BaudrateChanging(KeyName, SerialPort.PortName, SerialPort.BaudRate, baudrate);
                SerialPort.BaudRate = baudrate;

                await Task.Delay(0);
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

        /// <summary>
        /// ファイルをXMODEMで送信する <br/>
        /// The receiver's replies are read straight from SerialPort, so the subclass stops its own
        /// reader before and restarts it after.
        /// </summary>
        /// <param name="filePath">送信ファイル</param>
        /// <param name="mode">XMODEMの種類</param>
        protected async Task XmodemTransfer(string filePath, Variants mode)
        {
            try
            {
                ThrowIfSerialNotOpened();

                var data = File.ReadAllBytes(filePath);
                Message.Info.XmodemTransferStart(KeyName, SerialPort.PortName, filePath, data.Length, mode);

                await new XModemSender(SerialPort).Send(data, mode);

                Message.Info.XmodemTransferEnd(KeyName);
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

        /// <summary>
        /// シリアルポートが開いていない場合に例外を投げる
        /// </summary>
        protected void ThrowIfSerialNotOpened()
        {
            if (SerialPort == null || !SerialPort.IsOpen)
            {
                var msg = $"Serial port is not opened. / Key : {KeyName} / Port : {SerialPort?.PortName ?? PortName}";
                JigLogManager.Instance.SetErrorAsync(msg);
                throw new JigCustomException(new InvalidOperationException(msg));
            }
        }
    }
}
