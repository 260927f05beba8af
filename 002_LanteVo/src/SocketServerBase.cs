/*
 * Base for a TCP server that accepts one client connection and exchanges binary telegrams with it.
 * Setup builds a listener for an IP address and port, and Connect starts it and waits, with a
 * timeout, for a client. DataReadAsync and DataWriteAsync then use that client's NetworkStream;
 * both take one semaphore, so a read and a write on the same instance do not overlap. Reads
 * collect bytes as an uppercase hex string until the length announced in the header is reached.
 * Writes send bytes that subclasses produce with the ASCII, hex or binary encoders.
 */
using LanteVo.Common;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LanteVo
{
    internal abstract class SocketServerBase : IDisposable
    {
        /// <summary>
        /// Created by Setup and cleared by Stop and at the start of each Setup; Connect needs it
        /// set.
        /// </summary>
        private TcpListener tcpListener;
        /// <summary>
        /// The accepted client; each successful Connect overwrites it.
        /// </summary>
        private TcpClient tcpClient;
        /// <summary>
        /// Stream of the accepted client; Connect applies WriteTimeout and ReadTimeout to it.
        /// </summary>
        private NetworkStream networkStream;

        /// <summary>
        /// ホスト名港番号退避用。
        /// </summary>
        private string hostName = string.Empty;
        /// <summary>
        /// -1 marks that no port has been stored yet because Setup has not run.
        /// </summary>
        private int portNum = -1;

        protected abstract int ConnectMax { get; }
        protected abstract int WriteTimeout { get; }
        /// <summary>
        /// In milliseconds. It serves both as the stream's ReadTimeout and as the limit of the
        /// polling loop in DataReadAsync.
        /// </summary>
        protected abstract int ReadTimeout { get; }

        /// <summary>
        /// 送信時の終端子を取得設定する。
        /// </summary>
        protected abstract char WriteEndChar { get; }
        protected abstract string ReadEndStr { get; }
        /// <summary>
        /// Size of the buffer each ReadAsync call fills, so one pass of the read loop adds at most
        /// this many bytes, or twice as many hex characters.
        /// </summary>
        protected abstract int ReadBufferSize { get; }
        /// <summary>
        /// Its delegate type matches ByteDataWrite, HexDataWrite and BinaryDataWrite, each of which
        /// turns a command string into bytes.
        /// </summary>
        protected abstract DataWriteDelegate DataWrite { get;}
        /// <summary>
        /// Header length in bytes. DataReadAsync adds the command block length to it and doubles
        /// the sum to get the expected hex length.
        /// </summary>
        protected abstract int HeaderSize { get;}
        /// <summary>
        /// Hex-character position the received text must pass before the header is parsed. The
        /// length field is read from characters 24 to 31, which needs at least 32 characters, so
        /// this value must be 31 or more.
        /// </summary>
        protected abstract int CommandBlockLengthEndPos { get; }

        /// <summary>
        /// Defaults to 90000 ms, that is 90 s, for the accept wait in Connect; subclasses may
        /// override it.
        /// </summary>
        protected virtual int ConnectTimeout { get; } = 90000;

        /// <summary>
        /// Initial and maximum count of 1, so it works as a lock shared by DataReadAsync and
        /// DataWriteAsync.
        /// </summary>
        private SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Closes only the client side and the semaphore; stopping the listener is done by Stop.
        /// </summary>
        public void Dispose()
        {
            networkStream?.Close();
            tcpClient?.Close();
            this.semaphore.Dispose();
        }

        /// <summary>
        /// Socketサーバーのセットアップを行う。
        /// </summary>
        /// <param name="host">サーバーのホスト名</param>
        /// <param name="port">サーバーのポート番号</param>
        public async Task Setup(string host, int port)
        {
            Message.Info.SocketSetup();

            try
            {
                // A second Setup stops the running listener first. Any error from stopping is only
                // logged, and the finally clears the field either way.
                if (tcpListener != null)
                {
                    Message.Warning.AlreadySetupReSetup();
                    tcpListener.Stop();
                }
            }
            catch
            {
                Message.Warning.Internal();
            }
            finally
            {
                tcpListener = null;
            }

            try
            {
                if (hostName != host || portNum != port || tcpListener == null)
                {
                    IPAddress ip = IPAddress.Parse(host);
                    tcpListener = new TcpListener(ip, port);
                    this.hostName = host;
                    this.portNum = port;
                }

                // Task.Delay(0) returns a completed task, so the method finishes synchronously.
                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// 接続処理、接続はTCP方式を採用している。
        /// </summary>
        public async Task Connect()
        {
            try
            {
                Message.Info.SocketConnecting(hostName, portNum);
                // If the listener's socket already reports a connection, the method logs a warning
                // and returns without accepting a new client.
                if (this.tcpListener.Server.Connected == false)
                {
                    tcpListener.Start();
                }
                else
                {
                    Message.Warning.AlreadyConnected();
                    return;
                }
            }
            catch (Exception ex)
            {
                var ex2 = new JigCustomException(ex);
                ex2.AddMessage("Socket server connect error.");

                throw ex2;
            }

            try
            {
                // The accept is started once and is awaited only after the watcher below has
                // finished.
                Task<TcpClient> acceptClient = tcpListener.AcceptTcpClientAsync();
                var cancellationTokenSource = new CancellationTokenSource();
                // Watcher that polls the accept every 500 ms. It ends normally when the accept
                // completes, faults or is canceled; it throws a TimeoutException once
                // ConnectTimeout is exceeded, or an OperationCanceledException if its token is
                // canceled. With the 90000 ms default and 500 ms steps, the timeout is noticed at
                // the first check after 90 s, so after up to about 90.5 s.
                Task waitFinishTask = Task.Run(async () =>
                {
                    System.Diagnostics.Stopwatch conTimer = System.Diagnostics.Stopwatch.StartNew();

                    while (!acceptClient.IsCanceled && !acceptClient.IsCompleted && !acceptClient.IsFaulted)
                    {
                        // 規定時間経過でクライアントを終了
                        if (conTimer.ElapsedMilliseconds > ConnectTimeout)
                        {
                            string msg = $"Socket server connect timeout. Timeout : {ConnectTimeout} ms";

                            JigLogManager.Instance.SetErrorAsync(msg);
                            throw new TimeoutException(msg);
                        }
                        //処理抜ける
                        if (cancellationTokenSource.Token.IsCancellationRequested)
                        {
                            JigLogManager.Instance.SetErrorAsync("Socket server connect force cancel.");

                            cancellationTokenSource.Token.ThrowIfCancellationRequested();
                        }

                        // 継続
                        await Task.Delay(500);
                    }
                }, cancellationTokenSource.Token);

                // The watcher and its token source are registered with JigTaskMonitor under this
                // type's full name and the method name before the watcher is awaited.
                await JigTaskMonitor.AddTaskCancelToken(waitFinishTask, cancellationTokenSource,
                    GetType().FullName, "Connect", true);

                // If the watcher throws, the catch below stops the listener and the accept result
                // is not read.
                await waitFinishTask;

                // Awaiting a faulted or canceled accept rethrows here and leads to the same catch.
                tcpClient = await acceptClient;

                JigLogManager.Instance.SetDebugAsync("Connect Client.");
            }
            catch (Exception ex)
            {
                this.tcpListener.Stop();

                var ex2 = new JigCustomException(ex);
                ex2.AddMessage("Socket server connection process failed.");

                throw ex2;
            }

            try
            {
                networkStream = this.tcpClient.GetStream();
                networkStream.WriteTimeout = WriteTimeout;
                networkStream.ReadTimeout = ReadTimeout;
            }
            catch (Exception ex)
            {
                this.tcpListener.Stop();

                var ex2 = new JigCustomException(ex);
                ex2.AddMessage("Socket server stream not found.");

                throw ex2;
            }

            Message.Info.SocketConnected();

            return;
        }

        /// <summary>
        /// サーバー側から接続を閉じる際のメソッド。
        /// </summary>
        public void Stop()
        {
            Message.Info.SocketStop();

            try
            {
                networkStream?.Close();
                tcpClient?.Close();
                // If Setup never ran, tcpListener is null here. The resulting exception goes to
                // the catch, which only logs, and the finally still clears the field.
                if (tcpListener.Server != null)
                {
                    tcpListener.Stop();
                }
            }
            catch
            {
                Message.Warning.Internal();
            }
            finally
            {
                tcpListener = null;
            }
        }

        /// <summary>
        /// Readのサブメソッド
        /// </summary>
        /// <returns></returns>
        public async Task<string> DataReadAsync()
        {
            try
            {
                // The buffer is reused on every pass; only the first size bytes of each read are
                // appended.
                byte[] resBytes = new byte[ReadBufferSize];
                //読み取りサイズ
                int size = 0;
                //ヘッダ情報にあるコマンド内容のサイズを求める時に使う
                int challengeNum = 0;
                //bytesの条件用
                //vtActionの場合はresponseサイズは40
                //NIOの場合は16
                int receiveDataLength = this.HeaderSize;
                string resMsg = string.Empty;
                bool receiveJudge = false;

                // Taken after the locals are prepared and released in the finally, so a concurrent
                // DataWriteAsync waits until the whole telegram has been read.
                await semaphore.WaitAsync();

                // The loop ends only when the stream has no buffered data left and the target
                // length is reached. Any extra bytes already waiting are therefore included, and
                // the result can be longer than the header states.
                do
                {
                    //res読み取りサイズ取得
                    //byte配列に読み取ったデータ保存
                    Task<int> taskResSize = networkStream.ReadAsync(resBytes, 0, resBytes.Length);

                    // Polls the pending read every 1 ms and gives up after ReadTimeout
                    // milliseconds. On a timeout the stream is closed, so later reads and writes
                    // on it fail.
                    System.Diagnostics.Stopwatch readTimer = System.Diagnostics.Stopwatch.StartNew();

                    while (!taskResSize.IsCompleted)
                    {
                        // 規定時間経過でクライアントを終了
                        if (readTimer.ElapsedMilliseconds > ReadTimeout)
                        {
                            // The stream is closed so the pending read cannot take later bytes.
                            networkStream.Close();
                            throw new ArgumentException("Socket server read timeout.");
                        }

                        // 継続
                        await Task.Delay(1);
                    }

                    size = await taskResSize;

                    // ReadAsync returns 0 only when the peer has closed the connection; that case
                    // is turned into an error below.
                    if (size != 0)
                    {
                        // The chunk is appended as hex. BitConverter gives pairs such as 0A-FF,
                        // and removing the dashes yields 0AFF, so each byte adds two uppercase
                        // characters.
                        using (MemoryStream ms = new MemoryStream())
                        {
                            //bytesを直接MemoryStreamに書きこむ
                            await ms.WriteAsync(resBytes, 0, size);
                            //hexで文字列を作る
                            resMsg += BitConverter.ToString(ms.ToArray()).Replace("-", string.Empty);
                            //ヘッダを読み込んで受信電文の長さを指定する 一回しかやらない
                            if (receiveJudge == false && resMsg.Length > CommandBlockLengthEndPos)
                            {
                                // The length field is the 8 hex characters from index 24, which
                                // are bytes 12 to 15 of the header, read as a big-endian number.
                                // For example, with HeaderSize 16 and a field of 00000008, the
                                // expected length is (16 + 8) * 2 = 48 characters, or 24 bytes.
                                // Field values of 80000000 and above parse as negative numbers.
                                challengeNum = GetCommandBlockLength(resMsg);
                                receiveDataLength += challengeNum;
                                //受信データの文字列の行数は2*バイナリ
                                receiveDataLength *= 2;
                                // Set so the header is parsed only once, however many chunks
                                // follow.
                                receiveJudge = true;
                            }

                            ms.Close();
                        }
                    }
                    else
                    {
                        // 切断時は例外とする
                        throw new ArgumentException("Socket server disconnected client.");
                    }

                    //受信データの長さより読み取り文字列が小さい間は動き続ける
                } while (networkStream.DataAvailable || resMsg.Length < receiveDataLength);

                // Returns the whole telegram, header included, as one hex string.
                return resMsg;
            }
            catch (JigCustomException ex)
            {
                throw;
            }
            catch (Exception ex)
            {
                var ex2 = new JigCustomException(ex);
                ex2.AddMessage("An error occurred during reading.");

                throw ex2;
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// Byte配列のコマンドをネットワークストリームに書き込むメソッド。
        /// </summary>
        /// <param name="cmd">書き込みたいコマンド</param>
        public async Task DataWriteAsync(byte[] cmd)
        {
            try
            {
                await semaphore.WaitAsync();

                // Checked after the semaphore is taken, so the state tested is the one the write
                // will use.
                if (tcpClient.Connected == false || networkStream.CanWrite == false)
                {
                    throw new ArgumentException("Socket server can not write.");
                }

                var cancelTokenSource = new CancellationTokenSource();

                // The write runs as a task with its own token source, which is registered with
                // JigTaskMonitor before the task is awaited; the same token is passed to
                // WriteAsync.
                var task = Task.Run(async () =>
                {
                    cancelTokenSource.Token.ThrowIfCancellationRequested();
                    await networkStream.WriteAsync(cmd, 0, cmd.Length, cancelTokenSource.Token);
                }, cancelTokenSource.Token);

                await JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource,
                    GetType().FullName, "DataWriteAsync",
                    true);

                await task;
            }
            catch (JigCustomException ex)
            {
                throw;
            }
            catch (Exception ex)
            {
                var ex2 = new JigCustomException(ex);
                ex2.AddMessage("An error occurred during reading.");

                throw ex2;
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// Byte文字化を行う。
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        protected byte[] ByteDataWrite(string cmd)
        {
            // Appends the terminator and encodes the text as ASCII, so any character outside ASCII
            // becomes a question mark.
            return Encoding.ASCII.GetBytes(cmd + WriteEndChar);
        }

        /// <summary>
        /// Hex文字化を行う。
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        protected byte[] HexDataWrite(string cmd)
        {
            //終端子を書き込み電文に追加
            cmd += " " + WriteEndChar;

            //16進数に変換する
            return cmd.HexChange();
        }

        /// <summary>
        /// Binary文字化を行う。
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        protected byte[] BinaryDataWrite(string cmd)
        {
            // The terminator is appended directly, with no space in between, before BinaryChange
            // turns the string into bytes.
            cmd += WriteEndChar;

            return cmd.BinaryChange();
        }

        /// <summary>
        /// 電文ヘッダを調査し、本文にあるコマンド実行ブロックの長さを調査する
        /// </summary>
        /// <param name="header">電文ヘッダ</param>
        /// <returns>コマンド実行ブロックの長さ</returns>
        private int GetCommandBlockLength(string header)
        {
            //結果が10進数
            return int.Parse(header.Substring(24, 8), System.Globalization.NumberStyles.AllowHexSpecifier);
        }

        /// <summary>
        /// 送信時の文字列コーディングの変更デリゲート。
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        protected delegate byte[] DataWriteDelegate(string cmd);

        /// <summary>
        /// Socket使用時の警告メッセージ。
        /// </summary>
        private class Message
        {
            public class Warning
            {
                public static void Internal()
                {
                    JigLogManager.Instance.SetWarnAsync("Socket server can not access.");
                }

                public static void AlreadySetupReSetup()
                {
                    JigLogManager.Instance.SetWarnAsync("Started tcpListener force stop. Play to ReSetup.");
                }

                public static void AlreadyConnected()
                {
                    JigLogManager.Instance.SetWarnAsync("Try to connection, But already connected.");
                }
            }

            public class Info
            {
                public static void SocketSetup()
                {
                    JigLogManager.Instance.SetInfoAsync("Socket server setup.");
                }

                public static void SocketConnecting(string host, int port)
                {
                    JigLogManager.Instance.SetInfoAsync("Socket server connecting client. / " +
                        "This Host : " + host +
                        " / This Port : " + port);
                }

                public static void SocketConnected()
                {
                    JigLogManager.Instance.SetInfoAsync("Socket server connected.");
                }

                public static void SocketStop()
                {
                    JigLogManager.Instance.SetInfoAsync("Socket server stop.");
                }
            }
        }
    }
}
