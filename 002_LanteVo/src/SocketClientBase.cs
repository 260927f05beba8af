/*
 * Wraps a TCP connection, optionally secured with TLS, as a command-and-response client. A derived
 * class supplies the framing, timeouts and encoding through abstract properties and the DataWrite
 * converter. Connect must run first: it opens the TcpClient and sets the stream timeouts. When
 * SslProtocols is not None, it also authenticates an SslStream, and every later read and write
 * then goes through that stream instead of the raw NetworkStream. Each public operation, Connect
 * and Disconnect included, takes the single-permit semaphore and releases it on every exit, so
 * reads, writes and reconnects never overlap. Reads gather chunks until a terminator string, a
 * zero byte or a byte count is reached, and other exceptions are wrapped in JigCustomException.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LanteVo.Common;

namespace LanteVo
{
    /// <summary>
    /// Holds at most one connection at a time; the fields below are replaced by each Connect. A
    /// derived class must implement every abstract property, and must return a converter from
    /// DataWrite before the string overload of DataWriteAsync is used.
    /// </summary>
    internal abstract class SocketClientBase : IDisposable
    {
        #region Fields
        /// <summary>
        /// Win32 API error 코드
        /// </summary>
        private const int WSAETIMEDOUT = 10060;

        /// <summary>
        /// Null before the first Connect and after Disconnect; every public read and write
        /// dereferences it without a null check, so calling them without a live connection ends in
        /// a wrapped exception.
        /// </summary>
        private TcpClient tcpClient = null;

        /// <summary>
        /// Set by Connect from the TcpClient; it is the transport under sslStream as well, and the
        /// plain-TCP read and write paths use it directly.
        /// </summary>
        private NetworkStream networkStream = null;

        /// <summary>
        /// Created only when SslProtocols is not None; in that mode every read and write uses it
        /// rather than networkStream.
        /// </summary>
        private SslStream sslStream = null;

        /// <summary>
        /// One permit shared by Connect, Disconnect and every read and write, so only one of them
        /// touches the streams at any moment; it is not reentrant, so none of these methods may
        /// call another while holding it.
        /// </summary>
        private SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        #endregion

        #region Abstract Properties

        /// <summary>
        /// SslProtocols.None selects plain TCP; any other value makes Connect authenticate TLS with
        /// exactly these protocols and routes all traffic through sslStream.
        /// </summary>
        protected abstract SslProtocols SslProtocols { get; }

        /// <summary>
        /// Copied onto both the NetworkStream and the SslStream in Connect.
        /// </summary>
        protected abstract int WriteTimeout { get; }

        protected abstract int ReadTimeout { get; }

        /// <summary>
        /// Appended after every command by ByteDataWrite, HexDataWrite and BinaryDataWrite; the
        /// byte[] overload of DataWriteAsync adds nothing.
        /// </summary>
        protected abstract char WriteEndChar { get; }

        /// <summary>
        /// Terminator that DataReadAsync and DataReadExportFileAsync wait for; it stays in the
        /// returned text or file.
        /// </summary>
        protected abstract string ReadEndStr { get; }

        /// <summary>
        /// Size of each read buffer, which caps how many bytes one read call can return.
        /// </summary>
        protected abstract int ReadBufferSize { get; }

        /// <summary>
        /// Path of a certificate file that Connect loads and offers as the client certificate
        /// during TLS authentication.
        /// </summary>
        protected abstract string CertificateDataPath { get; }

        /// <summary>
        /// Milliseconds the polling loops wait for data before throwing TimeoutException; the SSL
        /// text read path has no such loop.
        /// </summary>
        protected abstract int ReceiveTimeout { get; }

        #endregion

        #region Protected Delegate

        /// <summary>
        /// Turns a text command into the bytes put on the wire.
        /// </summary>
        protected delegate byte[] DataWriteDelegate(string cmd);

        /// <summary>
        /// Used only by the string overload of DataWriteAsync; a derived class usually returns one
        /// of ByteDataWrite, HexDataWrite or BinaryDataWrite here.
        /// </summary>
        protected abstract DataWriteDelegate DataWrite { get; }

        /// <summary>
        /// Groups the log lines of this class by level; methods taking writeLog log nothing when it
        /// is false, and the others always log.
        /// </summary>
        private static class Message
        {
            public static class Warning
            {
                /// <summary>
                /// Logged by Connect when closing the previous client throws, always with writeLog
                /// true, so the flag passed to Connect does not silence it.
                /// </summary>
                public static void Internal(bool writeLog = true)
                {
                    if (writeLog)
                    {
                        JigLogManager.Instance.SetWarnAsync($"Socket client can not access.");
                    }
                }
                /// <summary>
                /// Logged when Connect finds a live connection; Connect then closes it and
                /// reconnects instead of failing.
                /// </summary>
                public static void AlreadyConnectReConnect(string host, int port, bool writeLog = true)
                {
                    if (writeLog)
                    {
                        JigLogManager.Instance.SetWarnAsync($"Try to connection, But already connected. Play to ReConnect./ Host : {host} / Port : {port}");
                    }
                }

                /// <summary>
                /// Logged by Disconnect when the client exists but is no longer connected.
                /// </summary>
                public static void AlreadyConnect()
                {
                    JigLogManager.Instance.SetWarnAsync($"Try to disconnection, But already disconnected.");
                }

                /// <summary>
                /// Logged by Disconnect when no Connect has set a client, or a Disconnect already
                /// cleared it.
                /// </summary>
                public static void SocketIsNull()
                {
                    JigLogManager.Instance.SetWarnAsync($"Try to disconnection, But tcpClient is null object.");
                }
            }
            public static class Info
            {
                public static void SocketConnecting(string host, int port, bool writeLog = true)
                {
                    if (writeLog)
                    {
                        JigLogManager.Instance.SetInfoAsync($"Socket client connection server / Host : {host} / Port : {port}");
                    }
                }
                public static void SocketSslConnected(bool writeLog = true)
                {
                    if (writeLog)
                    {
                        JigLogManager.Instance.SetInfoAsync($"Socket client SSL connected.");
                    }
                }
            }

            public static class Debug
            {
                public static void SemaphoreWaiting(bool writeLog = true)
                {
                    if (writeLog)
                    {
                        JigLogManager.Instance.SetDebugAsync($"Socket client connection semaphore waiting...");
                    }
                }

                public static void SocketConnected(bool writeLog = true)
                {
                    if (writeLog)
                    {
                        JigLogManager.Instance.SetDebugAsync($"Socket client connected server.");
                    }
                }

                public static void SocketSslConnecting(bool writeLog = true)
                {
                    if (writeLog)
                    {
                        JigLogManager.Instance.SetDebugAsync($"Socket clinet SSL connecting.");
                    }
                }

                public static void SocketDisconnecting()
                {
                    JigLogManager.Instance.SetDebugAsync($"Socket client disconnecting server.");
                }

                public static void SocketDisconnected()
                {
                    JigLogManager.Instance.SetDebugAsync($"Socket client disconnected server.");
                }
            }
        }
        #endregion

        /// <summary>
        /// 다른 Instance 소멸 생성 시 점유 초기화
        /// </summary>
        public void Dispose()
        {
            // Releases only the semaphore; it does not close the socket or the streams. After this
            // call, every method that waits on the semaphore throws ObjectDisposedException, so
            // Disconnect has to run first.
            semaphore.Dispose();
        }

        /// <summary>
        /// 서버 연결
        /// </summary>
        /// <param name="host"></param>
        /// <param name="port"></param>
        public async Task Connect(string host, int port, bool writeLog = true)
        {
            // The first step of every call, so a connect waits until any running read, write or
            // disconnect finishes.
            Message.Debug.SemaphoreWaiting(writeLog);
            await semaphore.WaitAsync();

            Message.Info.SocketConnecting(host, port, writeLog);

            #region 유효성 체크.

            //기존 연결 종료.
            try
            {
                // Any previous client is closed whether or not it still reports Connected, so each
                // Connect starts from a fresh TcpClient.
                if (tcpClient != null)
                {
                    if (tcpClient.Connected)
                    {
                        Message.Warning.AlreadyConnectReConnect(host, port, writeLog);
                    }

                    tcpClient.Close();
                    tcpClient.Dispose();
                }
            }
            catch
            {
                // A failure while closing the old client is only logged, so that the new
                // connection can still be made.
                Message.Warning.Internal(true);
            }
            finally
            {
                // Cleared even after a failed close, so the old client is never reused.
                tcpClient = null;
            }
            #endregion

            #region 연결 Process 동작.
            // The client is created before the try, so each catch below can close it.
            tcpClient = new TcpClient();

            try
            {
                // 연결 Time out 3초 강제 설정.
                if (!tcpClient.ConnectAsync(host, port).Wait(3000))
                {
                    // On timeout the client is closed and cleared, and the SocketException thrown
                    // next is caught by the general catch below, which releases the permit and
                    // wraps it. Wait blocks the calling thread for up to 3000 ms, and a refused or
                    // failed connect surfaces from Wait as an exception caught the same way.
                    tcpClient.Close();
                    tcpClient = null;
                    /*
                     * Time out  Socket Exception 강제 생성
                     */
                    throw new SocketException(WSAETIMEDOUT);
                }
            }
            catch (JigCustomException)
            {
                // Every failure path in Connect releases the permit itself before rethrowing,
                // because there is no finally block; a path that skipped the release would leave
                // every later call waiting forever.
                semaphore.Release();
                throw;
            }
            catch (Exception ex)
            {
                semaphore.Release();
                throw new JigCustomException(ex);
            }

            try
            {
                // The timeouts are set here, right after the stream is obtained, so they hold for
                // all later reads and writes on this connection.
                networkStream = tcpClient.GetStream();
                networkStream.WriteTimeout = WriteTimeout;
                networkStream.ReadTimeout = ReadTimeout;
            }
            catch (JigCustomException)
            {
                // Closed only if still connected, then the stream reference is dropped; tcpClient
                // itself stays assigned after this failure.
                if (tcpClient.Connected) tcpClient.Close();
                networkStream = null;
                semaphore.Release();
                throw;
            }
            catch (Exception ex)
            {
                if (tcpClient.Connected) tcpClient.Close();
                networkStream = null;
                semaphore.Release();
                throw new JigCustomException(ex);
            }

            //TLS 1.2 설정 시 해당 옵션으로 연결.
            if (SslProtocols != SslProtocols.None)
            {
                Message.Debug.SocketSslConnecting(writeLog);

                // leaveInnerStreamOpen is false, so disposing the SslStream would also close the
                // NetworkStream beneath it. The callback decides whether the server certificate is
                // accepted.
                sslStream = new SslStream(networkStream, false, new RemoteCertificateValidationCallback(ValidateServerCertificate))
                {
                    WriteTimeout = WriteTimeout,
                    ReadTimeout = ReadTimeout
                };

                try
                {
                    // The file at CertificateDataPath is loaded as the client certificate; a
                    // missing or unreadable file throws here and falls to the general catch.
                    X509CertificateCollection coll = new X509CertificateCollection()
                    {
                        new X509Certificate(CertificateDataPath)
                    };

                    // host doubles as the expected server name on the certificate, and the final
                    // true turns on the certificate revocation check.
                    await sslStream.AuthenticateAsClientAsync(host, coll, SslProtocols, true);
                }
                catch (JigCustomException)
                {
                    tcpClient.Close();
                    semaphore.Release();
                    throw;
                }
                catch (AuthenticationException ex)
                {
                    // For an authentication failure, the innermost available message is added to
                    // the wrapped exception so the log shows the concrete TLS cause.
                    tcpClient.Close();
                    semaphore.Release();
                    var jce = new JigCustomException(ex);
                    jce.AddMessage($"{ex.InnerException?.Message ?? ex.Message}");
                    throw jce;

                }
                catch (Exception ex)
                {
                    tcpClient.Close();
                    semaphore.Release();
                    throw new JigCustomException(ex);
                }

                Message.Info.SocketSslConnected(writeLog);
            }
            // Logged for both plain and TLS connections once the stream is ready.
            Message.Debug.SocketConnected(writeLog);

            #endregion
            // Reached only on success; every failure path above has already released the permit.
            semaphore.Release();
        }

        /// <summary>
        /// 연결 종료
        /// </summary>
        public void Disconnect()
        {
            Message.Debug.SemaphoreWaiting();
            // A synchronous wait, so the calling thread blocks until a pending read or write
            // finishes.
            semaphore.Wait();

            Message.Debug.SocketDisconnecting();

            try
            {
                if (tcpClient == null)
                {
                    Message.Warning.SocketIsNull();
                }
                else
                {
                    // Close is called only on a connected client; either way the finally block
                    // still clears the reference.
                    if (!tcpClient.Connected)
                    {
                        Message.Warning.AlreadyConnect();
                    }
                    else
                    {
                        tcpClient.Close();
                        tcpClient.Dispose();
                        Message.Debug.SocketDisconnected();
                    }
                }
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
            finally
            {
                // Runs on every path, so after Disconnect the client is always null and a second
                // Disconnect just logs SocketIsNull; networkStream and sslStream are not cleared
                // here.
                tcpClient = null;
                semaphore.Release();
            }
        }


        /// <summary>
        /// 서버에 명령어 전송
        /// </summary>
        /// <param name="cmd">명령어</param>
        /// <returns></returns>
        public async Task DataWriteAsync(string cmd)
        {
            // Logged before the permit is taken, so the trace shows the command even while an
            // earlier operation still blocks it.
            JigLogManager.Instance.SetTraceAsync($"Socket clinet write CMD : {cmd}");
            try
            {
                await semaphore.WaitAsync();

                // Requires a prior successful Connect; a null tcpClient or networkStream throws
                // here and is wrapped, and the same networkStream check guards the TLS path.
                if (!tcpClient.Connected || !networkStream.CanWrite)
                {
                    throw new InvalidOperationException("Socket client can not write.");
                }

                var t_cancelToken = new CancellationTokenSource();
                // The subclass converter builds the wire bytes, including the end character when
                // one of the protected helpers is used.
                var sendBytes = DataWrite(cmd);

                Task t_communication;

                if (SslProtocols != SslProtocols.None)
                {
                    // The write runs in its own task so that its token source can be handed to
                    // JigTaskMonitor below; the token is checked before writing and passed to
                    // WriteAsync.
                    t_communication = Task.Run(async () =>
                         {
                             JigLogManager.Instance.SetDebugAsync($"SSL write.");
                             t_cancelToken.Token.ThrowIfCancellationRequested();
                             await sslStream.WriteAsync(sendBytes, 0, sendBytes.Length, t_cancelToken.Token);
                         }, t_cancelToken.Token);
                }
                else
                {
                    t_communication = Task.Run(async () =>
                         {
                             JigLogManager.Instance.SetDebugAsync($"networkstream write.");
                             t_cancelToken.Token.ThrowIfCancellationRequested();
                             await networkStream.WriteAsync(sendBytes, 0, sendBytes.Length, t_cancelToken.Token);
                         }, t_cancelToken.Token);
                }

                // Registers the task and its token source with JigTaskMonitor under this type and
                // method name, then waits for the write itself; the permit stays held until the
                // write ends.
                await JigTaskMonitor.AddTaskCancelToken(t_communication, t_cancelToken, GetType().FullName, nameof(DataWriteAsync));
                await t_communication;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
            finally
            {
                semaphore.Release();
            }
        }


        /// <summary>
        /// 서버에서 결과값 반환 수신
        /// </summary>
        /// <returns></returns>
        public async Task<string> DataReadAsync()
        {
            // Returns the full response text, terminator included, after decoding each chunk as
            // ASCII and stripping NUL characters.
            JigLogManager.Instance.SetDebugAsync($"Socket clinet read start.");
            try
            {
                byte[] resBytes = new byte[ReadBufferSize];
                string resMsg = string.Empty;

                await semaphore.WaitAsync();

                var t_cancelToken = new CancellationTokenSource();
                Task t_communication;

                // Both branches loop the same way: read one chunk, append it, and stop once the
                // text gathered so far ends with ReadEndStr. For example, if ReadEndStr were ">"
                // and the chunks "OK" and "1>" arrived, resMsg would become "OK1>" and the loop
                // would stop after the second read.
                if (SslProtocols != SslProtocols.None)
                {
                    string resMsgBuf = string.Empty;

                    t_communication = Task.Run(async () =>
                    {
                        do
                        {
                            t_cancelToken.Token.ThrowIfCancellationRequested();

                            // One read of up to ReadBufferSize bytes; a closed connection throws
                            // instead of returning an empty chunk, so the loop cannot spin on zero
                            // bytes.
                            resBytes = await SslStreamReadAsync(t_cancelToken.Token);
                            resMsgBuf = Encoding.ASCII.GetString(resBytes, 0, resBytes.Length).Replace("\0", string.Empty);

                            // chunk receive 시 에러 방지.
                            resMsg += resMsgBuf;
                        } while (!resMsg.EndsWith(ReadEndStr));


                    }, t_cancelToken.Token);
                }
                else
                {
                    t_communication = Task.Run(async () =>
                    {
                        do
                        {
                            t_cancelToken.Token.ThrowIfCancellationRequested();
                            // This helper polls DataAvailable and throws TimeoutException once
                            // ReceiveTimeout passes with no data, which the TLS branch above does
                            // not do.
                            resBytes = await NetworkStreamReadAsync(t_cancelToken.Token);
                            resMsg += Encoding.ASCII.GetString(resBytes, 0, resBytes.Length).Replace("\0", string.Empty);
                        } while (!resMsg.EndsWith(ReadEndStr));
                    }, t_cancelToken.Token);
                }

                // Registered with JigTaskMonitor like the write path; the permit is held until the
                // whole response is read or the read fails.
                await JigTaskMonitor.AddTaskCancelToken(t_communication, t_cancelToken, GetType().FullName, nameof(DataReadAsync));
                await t_communication;

                JigLogManager.Instance.SetTraceAsync($"Socket clinet read RES : {resMsg}");
                return resMsg;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
            finally
            {
                semaphore.Release();
            }
        }
        #region Oveload
        /// <summary>
        /// Sends the bytes exactly as given, with no DataWrite conversion and no WriteEndChar
        /// appended.
        /// </summary>
        public async Task DataWriteAsync(byte[] cmd)
        {
            try
            {
                CancellationTokenSource t_cancelToken = new CancellationTokenSource();
                await semaphore.WaitAsync();

                // The same connection precondition as the string overload, but the failure is also
                // logged as an error before being thrown.
                if (!tcpClient.Connected || !networkStream.CanWrite)
                {
                    string log = $"Socket client can not write.";
                    JigLogManager.Instance.SetErrorAsync(log);
                    throw new InvalidOperationException(log);
                }

                Task t_communication;

                if (SslProtocols != SslProtocols.None)
                {
                    t_communication = Task.Run(async () =>
                    {
                        t_cancelToken.Token.ThrowIfCancellationRequested();
                        await sslStream.WriteAsync(cmd, 0, cmd.Length, t_cancelToken.Token);
                    }, t_cancelToken.Token);
                }
                else
                {
                    t_communication = Task.Run(async () =>
                       {
                           t_cancelToken.Token.ThrowIfCancellationRequested();
                           await networkStream.WriteAsync(cmd, 0, cmd.Length, t_cancelToken.Token);
                       }, t_cancelToken.Token);
                }

                await JigTaskMonitor.AddTaskCancelToken(t_communication, t_cancelToken, GetType().FullName, nameof(DataWriteAsync));
                await t_communication;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// readBuffer above zero reads at least that many bytes; zero reads until a terminating
        /// zero byte. A negative value makes the array allocation below throw, and that exception
        /// is wrapped.
        /// </summary>
        public async Task<byte[]> DataReadBinaryAsync(int readBuffer = 0)
        {
            try
            {
                await semaphore.WaitAsync();

                byte[] resBytes = new byte[readBuffer == 0 ? ReadBufferSize : readBuffer];
                int resSize = 0;
                byte eof = 0x00;
                var resultBytes = new System.Collections.Generic.List<byte>();

                // Count mode: each pass starts one read into the start of resBytes, then polls
                // every millisecond for it to finish, within ReceiveTimeout measured from the
                // start of that pass.
                if (readBuffer > 0)
                {
                    CancellationTokenSource t_cancelToken = new CancellationTokenSource();
                    t_cancelToken.Token.ThrowIfCancellationRequested();

                    var t_communication = Task.Run(async () =>
                    {
                        do
                        {
                            t_cancelToken.Token.ThrowIfCancellationRequested();
                            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();

                            Task<int> taskResSize;
                            if (SslProtocols != SslProtocols.None)
                                taskResSize = sslStream.ReadAsync(resBytes, 0, readBuffer);
                            else
                                taskResSize = networkStream.ReadAsync(resBytes, 0, readBuffer);

                            while (true)
                            {
                                t_cancelToken.Token.ThrowIfCancellationRequested();

                                if (taskResSize.IsCompleted)
                                {
                                    break;
                                }
                                if (stopwatch.ElapsedMilliseconds > ReceiveTimeout)
                                {
                                    string log = $"Data receive timeout. / time : {stopwatch.ElapsedMilliseconds}";
                                    JigLogManager.Instance.SetErrorAsync(log);
                                    // Closing the connection ends the pending read so it cannot
                                    // take data meant for a later read.
                                    tcpClient.Close();
                                    // The TimeoutException escapes the task and is wrapped by the
                                    // outer catch; the connection stays closed, so Connect has to
                                    // run again.
                                    throw new TimeoutException(log);
                                }

                                await Task.Delay(1);
                            }

                            // The read has already completed, so this only picks up its byte count
                            // or rethrows its failure.
                            resSize = await taskResSize;


                            // Only the bytes actually received are copied, so stale bytes left in
                            // resBytes from an earlier pass are never added.
                            if (resSize != 0)
                            {
                                for (int i = 0; i < resSize; i++)
                                {
                                    resultBytes.Add(resBytes[i]);
                                }
                            }
                            else
                            {
                                // A zero-byte read means the peer closed the connection; it is
                                // reported as an ArgumentException that the outer catch wraps.
                                string log = $"Socket client disconnected server.";
                                JigLogManager.Instance.SetErrorAsync(log);
                                throw new ArgumentException(log);
                            }
                        } while (resultBytes.Count < readBuffer);
                    }, t_cancelToken.Token);

                    // Registered like the other reads, with an extra false argument passed to
                    // JigTaskMonitor.
                    await JigTaskMonitor.AddTaskCancelToken(t_communication, t_cancelToken, GetType().FullName, nameof(DataReadBinaryAsync), false);
                    await t_communication;
                }
                // if read buffer value is 0, count is read flag  and not received count
                else if (SslProtocols != SslProtocols.None)
                {
                    // Terminator mode: chunks are appended until the last zero byte in the
                    // collected list sits at an index above 0. For example, chunks {0x41,0x42}
                    // then {0x43,0x00} give LastIndexOf 3 and stop, while a lone {0x00} first
                    // chunk gives 0 and reading continues. These reads use no token and no polling
                    // timeout.
                    do
                    {
                        resBytes = await SslStreamReadAsync();
                        resultBytes.AddRange(resBytes);
                    } while (resultBytes.LastIndexOf(eof) <= 0);
                }
                else
                {
                    do
                    {
                        resBytes = await NetworkStreamReadAsync();
                        resultBytes.AddRange(resBytes);
                    } while (resultBytes.LastIndexOf(eof) <= 0);
                }
                // The terminator byte, and anything after it in the same chunk, stays in the
                // returned array.
                return resultBytes.ToArray();
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
            finally
            {
                semaphore.Release();
            }
        }


        /// <summary>
        /// Streams a response straight to a file instead of building it in memory, and returns the
        /// file path. On any failure the partial file is deleted before the exception leaves this
        /// method.
        /// </summary>
        public async Task<string> DataReadExportFileAsync(System.Text.Encoding encoding)
        {
            JigLogManager.Instance.SetDebugAsync($"Socket client read export file start.");
            // The target path comes from JigExtensions.SameFileNameReplace; the StreamWriter below
            // overwrites whatever is at that path.
            string exportFilePath = JigExtensions.SameFileNameReplace("tmp/SocketReadData");
            try
            {
                var cts = new CancellationTokenSource();
                // The same token source is passed to the wait, the task and JigTaskMonitor, so
                // cancelling it stops the wait and the reads.
                await semaphore.WaitAsync(cts.Token);

                var t_communication = Task.Run(async () =>
                {
                    byte[] resBytes = new byte[ReadBufferSize];

                    using (var sw = new StreamWriter(exportFilePath, false, encoding))
                    {
                        string buf = string.Empty;
                        string buf_old = string.Empty;
                        int readSize = 0;
                        // A Decoder keeps state between calls, unlike Encoding.GetString, so a
                        // multi-byte character split across two reads is decoded once, whole.
                        var decoder = encoding.GetDecoder();
                        // Sized with GetMaxCharCount for a full buffer, so even a read that fills
                        // resBytes decodes without overflowing chars.
                        char[] chars = new char[encoding.GetMaxCharCount(resBytes.Length)];

                        do
                        {
                            if (SslProtocols != SslProtocols.None)
                                readSize = await sslStream.ReadAsync(resBytes, 0, resBytes.Length, cts.Token);
                            else
                                readSize = await networkStream.ReadAsync(resBytes, 0, resBytes.Length, cts.Token);

                            // A zero-byte read means the peer closed the connection; throwing here
                            // stops the loop and leads to the file being deleted.
                            if (readSize == 0)
                            {
                                throw new InvalidOperationException($"Server disconnected.");
                            }

                            buf_old = buf;
                            // The decoder keeps a multi-byte character that straddles two reads
                            // intact.
                            int charCount = decoder.GetChars(resBytes, 0, readSize, chars, 0);
                            buf = new string(chars, 0, charCount);

                            // Each chunk is written as it arrives, terminator included, so the
                            // file ends with ReadEndStr.
                            await sw.WriteAsync(buf);
                            cts.Token.ThrowIfCancellationRequested();
                        } while (!((buf_old + buf).EndsWith(ReadEndStr)));


                    }
                }, cts.Token);

                // Registered under GetType().Name, where the other methods use FullName.
                await JigTaskMonitor.AddTaskCancelToken(t_communication, cts, GetType().Name, nameof(DataReadExportFileAsync));
                await t_communication;
                JigLogManager.Instance.SetDebugAsync($"Socket client read and export success. PATH : {exportFilePath}");
                return exportFilePath;
            }
            catch (JigCustomException)
            {
                JigLogManager.Instance.SetErrorAsync($"Socket client read and export error.");
                // Deletes the partial output so a failed read leaves no half-written file at the
                // returned path.
                if (File.Exists(exportFilePath))
                {
                    JigLogManager.Instance.SetErrorAsync($"file delete. PATH : {exportFilePath}");
                    File.Delete(exportFilePath);
                }
                throw;
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync($"Socket client read and export error.");
                if (File.Exists(exportFilePath))
                {
                    JigLogManager.Instance.SetErrorAsync($"file delete. PATH : {exportFilePath}");
                    File.Delete(exportFilePath);
                }
                throw new JigCustomException(ex);
            }
            finally
            {
                semaphore.Release();
            }

        }
        #endregion

        #region Protected Method

        /// <summary>
        /// 최대 바이트까지 문자 전송
        /// </summary>
        /// <param name="cmd"></param>
        protected byte[] ByteDataWrite(string cmd)
        {
            try
            {
                // Encoding.ASCII turns each non-ASCII character into '?', so the command is sent
                // one byte per character. For example, "RUN" with WriteEndChar '\r' becomes the
                // four bytes of "RUN\r".
                return Encoding.ASCII.GetBytes(cmd + WriteEndChar.ToString());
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
        /// Hexa로 Byte 변환하여 명령어 전송
        /// </summary>
        /// <param name="cmd"></param>
        protected byte[] HexDataWrite(string cmd)
        {
            try
            {
                // A space separates the last token from the end character before the string goes
                // to HexChange, which performs the conversion to bytes.
                cmd += " " + WriteEndChar.ToString();
                return cmd.HexChange();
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
        /// Binary로 Byte 변환하여 명령어 전송
        /// </summary>
        /// <param name="cmd"></param>
        protected byte[] BinaryDataWrite(string cmd)
        {
            try
            {
                // The end character is appended with no separator before BinaryChange converts the
                // string.
                cmd += WriteEndChar.ToString();
                return cmd.BinaryChange();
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
        #endregion

        #region Private Method

        /// <summary>
        /// 서버에 출력 결과값 수신
        /// </summary>
        /// <returns></returns>
        /// SSL Read
        private async Task<byte[]> SslStreamReadAsync()
        {
            try
            {
                // Reads once, with no token and no timeout loop, and returns only the bytes
                // actually received, from 1 up to ReadBufferSize.
                byte[] resBytes = new byte[ReadBufferSize];

                using (var ms = new MemoryStream())
                {
                    var bufferData = await sslStream.ReadAsync(resBytes, 0, resBytes.Length);
                    // A zero-byte read means the TLS peer closed the connection; it is thrown
                    // instead of returned, so callers looping on a terminator cannot spin on empty
                    // chunks.
                    if (bufferData == 0)
                    {
                        throw new InvalidOperationException($"Socket client SSL Server disconnected.");
                    }
                    // Copying through the MemoryStream trims the array to the received length, so
                    // callers can use Length directly.
                    await ms.WriteAsync(resBytes, 0, bufferData);
                    return ms.ToArray();
                }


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
        /// 서버에 출력 결과값 수신
        /// </summary>
        /// <returns></returns>
        /// SSL Read
        private async Task<byte[]> SslStreamReadAsync(CancellationToken cts)
        {
            try
            {
                byte[] resBytes = new byte[ReadBufferSize];
                // Checked before the read starts, so a cancelled caller does not begin a new read.
                cts.ThrowIfCancellationRequested();

                using (var ms = new MemoryStream())
                {
                    // The token goes to ReadAsync, so cancelling it can abort a read that is
                    // waiting on the network.
                    var bufferData = await sslStream.ReadAsync(resBytes, 0, resBytes.Length, cts);
                    if (bufferData == 0)
                    {
                        throw new InvalidOperationException($"Socket client SSL Server disconnected.");
                    }
                    await ms.WriteAsync(resBytes, 0, bufferData, cts);
                    return ms.ToArray();
                }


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
        /// 서버에 출력 결과값 수신
        /// </summary>
        /// <returns></returns>
        /// Network Stream Read
        private async Task<byte[]> NetworkStreamReadAsync()
        {
            try
            {
                byte[] resBytes = new byte[ReadBufferSize];
                using (var ms = new MemoryStream())
                {
                    // Same single read as the TLS version, but on the raw NetworkStream; used by
                    // the zero-byte terminator mode of DataReadBinaryAsync.
                    var bufferData = await networkStream.ReadAsync(resBytes, 0, resBytes.Length);
                    if (bufferData == 0)
                    {
                        throw new InvalidOperationException($"Server disconnected.");
                    }
                    await ms.WriteAsync(resBytes, 0, bufferData);
                    return ms.ToArray();
                }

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
        /// 서버에 출력 결과값 수신
        /// </summary>
        /// <returns></returns>
        /// Network Stream Read
        private async Task<byte[]> NetworkStreamReadAsync(CancellationToken cts)
        {
            try
            {
                System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
                // Polls every millisecond until bytes are buffered, so the timeout covers only the
                // wait for the first byte; the read below then takes whatever is already
                // available. For example, with ReceiveTimeout 500 and no data, TimeoutException is
                // thrown once more than 500 ms have passed.
                while (!networkStream.DataAvailable)
                {
                    cts.ThrowIfCancellationRequested();
                    await Task.Delay(1);
                    if (stopwatch.ElapsedMilliseconds > ReceiveTimeout)
                    {
                        stopwatch.Stop();
                        throw new TimeoutException($"Data receive timeout. / time : {stopwatch.ElapsedMilliseconds}");
                    }
                }
                byte[] resBytes = new byte[ReadBufferSize];
                cts.ThrowIfCancellationRequested();
                using (var ms = new MemoryStream())
                {
                    // DataAvailable was true, so this read returns without waiting, up to
                    // ReadBufferSize bytes.
                    var bufferData = await networkStream.ReadAsync(resBytes, 0, resBytes.Length, cts);
                    if (bufferData == 0)
                    {
                        throw new InvalidOperationException($"Server disconnected.");
                    }
                    await ms.WriteAsync(resBytes, 0, bufferData, cts);
                    return ms.ToArray();
                }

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

        // The following method is invoked by SSL 인증서 Call Back Function.
        private bool ValidateServerCertificate(
              object sender,
              X509Certificate certificate,
              X509Chain chain,
              SslPolicyErrors sslPolicyErrors)
        {
            // Accepts the server certificate only when there are no policy errors of any kind,
            // such as a name mismatch with host, a broken chain or no certificate at all;
            // otherwise authentication in Connect fails.
            return sslPolicyErrors == SslPolicyErrors.None;
        }
        #endregion
    }
}
