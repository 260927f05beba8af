/*
 * Wraps one UdpClient for exchanges with a device: callers store a receive endpoint (the local
 * address and port the socket binds to) and a send endpoint (the remote host and port datagrams go
 * to), then Send and Receive bind on demand when no socket is bound. Both setters log the endpoint
 * they store. Bind needs the receive endpoint, and binding again closes the existing socket first.
 * Receive waits by polling and, on timeout, rebinds so the next call starts on a new socket.
 * Subclasses supply the socket timeouts, and failures from the public methods other than Dispose
 * surface as JigCustomException.
 */
using LanteVo.Common;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using LanteVo.Base;

namespace LanteVo.Base
{
    /// <summary>
    /// Udp通信の基礎クラス
    /// </summary>
    internal abstract class UdpBase : IDisposable
    {
        #region // Field

        /// <summary>送信ネットワーク情報</summary>
        private NetworkInfo sendInfo;

        /// <summary>受信ネットワーク情報</summary>
        private NetworkInfo receiveInfo;

        /// <summary>Udpクライアント(送受信)</summary>
        private UdpClient udpClient;

        /// <summary>Ping</summary>
        private Ping ping;

        /// <summary>バインドの状態</summary>
        private bool isBind;

        #endregion // Field

        /// <summary>送信タイムアウト</summary>
        protected abstract int SendTimeout { get; }

        /// <summary>受信タイムアウト</summary>
        protected abstract int ReceiveTimeout { get; }

        /// <summary>
        /// 通信処理
        /// </summary>
        public UdpBase()
        {
            // 処理無し
        }

        /// <summary>
        /// Udp送信先の装置のネットワーク情報を設定します
        /// </summary>
        /// <param name="info">Udp送信先のネットワーク情報</param>
        public async Task SetSendHost(NetworkInfo info)
        {
            try
            {
                // A null argument becomes ArgumentNullException, which the second catch wraps in
                // JigCustomException.
                this.sendInfo = info ?? throw new ArgumentNullException();        // 送信先情報を格納
                Message.Info.UdpSendSet(info.HostName, info.Port);
            }
            catch (JigCustomException) { throw; }
            catch (Exception ex) { throw new JigCustomException(ex); }
            // Awaiting a zero delay gives an already completed task, so this method in effect runs
            // synchronously.
            await Task.Delay(0);
        }

        /// <summary>
        /// Udp受信先の装置のネットワーク情報を設定します
        /// </summary>
        /// <param name="info">Udp受信先のネットワーク情報</param>
        public async Task SetReceiveHost(NetworkInfo info)
        {
            try
            {
                this.receiveInfo = info ?? throw new ArgumentNullException();     // 受信先情報を格納
                Message.Info.UdpReceiveSet(info.HostName, info.Port);
            }
            catch (JigCustomException) { throw; }
            catch (Exception ex) { throw new JigCustomException(ex); }
            await Task.Delay(0);
        }

        /// <summary>
        /// Udp送信の装置のネットワーク情報を設定します
        /// </summary>
        /// <param name="host">Udp送信ネットワーク名</param>
        /// <param name="port">Udpポート名</param>
        public async Task SetSendHost(string host, int port)
        {
            try
            {
                // A null or empty host is rejected before a NetworkInfo is built; a
                // JigCustomException from the overload it delegates to passes through the first
                // catch unwrapped.
                if (string.IsNullOrEmpty(host))
                {
                    throw new ArgumentNullException();
                }
                await this.SetSendHost(new NetworkInfo(host, port));
            }
            catch (JigCustomException) { throw; }
            catch (Exception e) { throw new JigCustomException(e); }
        }

        /// <summary>
        /// Udp受信の装置のネットワーク情報を設定します
        /// </summary>
        /// <param name="host">Udp受信ネットワーク名</param>
        /// <param name="port">Udpポート名</param>
        public async Task SetReceiveHost(string host, int port)
        {
            try
            {
                // Bind later passes this host to IPAddress.Parse, so a DNS name is accepted here
                // and only fails when binding.
                if (string.IsNullOrEmpty(host))
                {
                    throw new ArgumentNullException();
                }
                await this.SetReceiveHost(new NetworkInfo(host, port));
            }
            catch (JigCustomException) { throw; }
            catch (Exception e) { throw new JigCustomException(e); }
        }

        /// <summary>
        /// Ping送信します。
        /// </summary>
        public void Ping()
        {
            try
            {
                // Runs the attempt through JigRetryExecutor, passing 20 as its final argument and
                // a handler that rethrows the exception it is given; whatever leaves the executor
                // is wrapped in JigCustomException, even one already of that type.
                JigRetryExecutor.RetryCountDesignationError(() =>
                {
                    // A new Ping is made for each attempt and kept in the field so Dispose can
                    // release it.
                    this.ping = new Ping();
                    // Pings the send endpoint's host with a 1-millisecond timeout; sendInfo must
                    // already be set, or this line throws inside the attempt.
                    PingReply reply = this.ping.Send(this.sendInfo.HostName, 1);
                    if (reply.Status == IPStatus.Success)
                    {
                        JigLogManager.Instance.SetInfoAsync($"Ping from : {reply.Address} / bytes : {reply.Buffer.Length} / time : {reply.RoundtripTime} / TTL : {reply.Options.Ttl}");
                        return;
                    }
                    // Any status other than Success counts as a failed attempt by throwing, with
                    // the status in the message.
                    throw new ArgumentException("Ping send faild : " + reply.Status);
                },
                (ex) =>
                {
                    throw ex;
                }, null, 20);
            }
            catch (Exception e) { throw new JigCustomException(e); }
        }

        /// <summary>
        /// Udpのバインド処理を行います。
        /// </summary>
        public void Bind()
        {
            try
            {
                // A second socket on the same endpoint would find the port already in use, so an
                // existing binding is logged and closed before a new one is made.
                if (this.isBind == true)
                {
                    Message.Warning.AlreadyBind();
                    this.Close();
                }
                if (this.receiveInfo != null)       // 受信側のネットワーク情報がnullではないこと
                {
                    // IPAddress.Parse accepts only a numeric IPv4 or IPv6 literal, so a host name
                    // here throws FormatException, which becomes JigCustomException.
                    IPEndPoint ipEnd = new IPEndPoint(IPAddress.Parse(this.receiveInfo.HostName), this.receiveInfo.Port);
                    this.udpClient = new UdpClient(ipEnd);
                    // These socket options govern only synchronous socket calls, not ReceiveAsync,
                    // which is why Receive enforces its own deadline.
                    this.udpClient.Client.SendTimeout = this.SendTimeout;       // 送信タイムアウト指定
                    this.udpClient.Client.ReceiveTimeout = this.ReceiveTimeout;       // 受信タイムアウト指定
                    // The flag is set only after the socket is created and configured, so a failed
                    // bind leaves isBind false and the next Send or Receive tries again.
                    this.isBind = true;
                }
                else
                {
                    // Without a receive endpoint there is nothing to bind to. Because Send binds
                    // on demand, sending also requires SetReceiveHost to have been called.
                    throw new ArgumentNullException("Udp network information for Receive is not set.");
                }
            }
            catch (JigCustomException) { throw; }
            catch (Exception e) { throw new JigCustomException(e); }
        }

        /// <summary>
        /// Udpのバインドを閉じます。<para />
        /// バインドが行われていない場合は、LogFileに出力し、何もしません。
        /// </summary>
        public void Close()
        {
            try
            {
                if (this.isBind == true)
                {
                    // The flag is cleared before closing, so even if Close throws, the object
                    // counts as unbound and the next Bind creates a new socket.
                    this.isBind = false;
                    this.udpClient.Close();
                }
                else
                {
                    // Closing an unbound instance is not an error; it only logs a warning.
                    Message.Warning.CanNotClose();
                }
            }
            catch (JigCustomException) { throw; }
            catch (Exception e) { throw new JigCustomException(e); }
        }

        /// <summary>
        /// コマンドの送信処理を行います。
        /// </summary>
        /// <param name="cmd">送信するコマンド</param>
        public async Task Send(byte[] cmd)
        {
            try
            {
                // Sending binds on demand, so the socket bound to the receive endpoint is also the
                // source of outgoing datagrams.
                if (this.isBind == false)
                {
                    Message.Warning.ForceExecuteBind();
                    this.Bind();
                }

                if (this.sendInfo != null)      // 送信側のネットワーク情報がnullではないこと
                {
                    // This SendAsync overload takes a host name and port, so the send host need
                    // not be a numeric address. A null cmd fails on cmd.Length and is wrapped in
                    // JigCustomException.
                    await this.udpClient.SendAsync(cmd, cmd.Length, this.sendInfo.HostName, this.sendInfo.Port);
                }
                else
                {
                    throw new ArgumentNullException("Udp send network is not set.");
                }
            }
            catch (JigCustomException) { throw; }
            catch (Exception e) { throw new JigCustomException(e); }
        }

        /// <summary>
        /// コマンドの受信処理を行います。
        /// </summary>
        /// <param name="timeOut">[Option]受信タイムアウト</param>
        public async Task<byte[]> Receive(int? timeOut = null)
        {
            try
            {
                if (this.isBind == false)
                {
                    Message.Warning.ForceExecuteBind();
                    this.Bind();
                }

                if (this.receiveInfo.HostName != null)      // ホスト情報がnullではないこと
                {
                    // An explicit timeOut overrides the subclass value for this call only; both
                    // are compared with the stopwatch in milliseconds.
                    var receiveTimeOut = timeOut ?? this.ReceiveTimeout;
                    var sw = Stopwatch.StartNew();
                    var receiveTask = this.udpClient.ReceiveAsync();
                    // The receive is polled, waiting at least 1 ms between checks, so the deadline
                    // can be tested. For example, with a 500 ms limit and no datagram, the loop
                    // exits once ElapsedMilliseconds reaches 500.
                    while (receiveTask.Status != TaskStatus.RanToCompletion)
                    {
                        await Task.Delay(1);
                        if (sw.ElapsedMilliseconds >= receiveTimeOut)
                        {
                            sw.Stop();
                            // Closing ends the pending ReceiveAsync with the old socket, and
                            // rebinding leaves a new bound socket for the next call; the
                            // TimeoutException then reaches the caller wrapped in
                            // JigCustomException.
                            this.Close();
                            this.Bind();
                            throw new TimeoutException($"Udp receive timeout. / time : {sw.ElapsedMilliseconds}");
                        }
                    }
                    // The task has already completed, so this await returns at once; only the
                    // payload is returned and the sender's endpoint is dropped.
                    return (await receiveTask).Buffer;
                }
                else
                {
                    throw new ArgumentNullException("Udp receive network is not set.");
                }

            }
            catch (JigCustomException) { throw; }
            catch (Exception e) { throw new JigCustomException(e); }
        }

        /// <summary>
        /// リソースの解放
        /// </summary>
        public void Dispose()
        {
            // The fields are only assigned by Ping and Bind, so either may still be null here.
            this.ping?.Dispose();
            this.udpClient?.Dispose();
        }

        /// <summary>
        /// Udpのネットワーク情報のクラス
        /// </summary>
        public class NetworkInfo
        {
            /// <summary>
            /// 通信処理
            /// </summary>
            public NetworkInfo() { }

            /// <summary>
            /// 通信処理
            /// </summary>
            public NetworkInfo(string hostName, int port)
            {
                // Values are stored unchecked; the string overloads of SetSendHost and
                // SetReceiveHost reject a null or empty host before building one.
                HostName = hostName;
                Port = port;
            }

            /// <summary>ネットワーク名</summary>
            public string HostName { get; private set; }

            /// <summary>Udpポート名</summary>
            public int Port { get; private set; }
        }

        /// <summary>
        /// メッセージ処理
        /// </summary>
        private class Message
        {
            public Message() { }

            #region // Message 

            /// <summary>
            /// Warnings are only logged, and the operation that raised them continues.
            /// </summary>
            public class Warning
            {
                public static void AlreadyBind() => JigLogManager.Instance.SetWarnAsync($"The previous connection is a binding, So execute close, and connect.");
                public static void CanNotClose() => JigLogManager.Instance.SetWarnAsync($"Udp bind is not running. Close processing was not done.");
                public static void ForceExecuteBind() => JigLogManager.Instance.SetWarnAsync($"Bind is not, So execute binding.");
            }

            #endregion // Message 

            public class Info
            {
                /// <summary>
                /// Logged when an endpoint is stored, so the log shows which host and port later
                /// sends and binds used.
                /// </summary>
                public static void UdpSendSet(string host, int port) => JigLogManager.Instance.SetInfoAsync($"Udp Set Send - host : {host} - port : {port}");
                public static void UdpReceiveSet(string host, int port) => JigLogManager.Instance.SetInfoAsync($"Udp Set Receive - host : {host} - port : {port}");
            }
        }
    }
}
