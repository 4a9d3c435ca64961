/*
 * Keeps one UDP socket connected to RemoteEndPoint, so sends and receives go to that one peer, and
 * reports connect, disconnect, send and receive through events. Connect or ConnectAsync builds a
 * fresh socket, applies the timeouts and calls TryEnableDontFragment before connecting. Send and
 * SendAsync connect on demand whenever IsConnected is false. A receive loop runs on a background
 * thread, as an unawaited task, or in the caller; it copies each datagram out of a reused buffer
 * and raises Received until a failure disconnects. The _open flag pairs each Connected event with
 * at most one Disconnected event, and _receiveLoopState lets only one loop run at a time.
 */
using Common.Net.Extensions;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Common.Net.Udp
{
    /// <summary>
    /// UDP 客户端
    /// </summary>
    public class UdpClient() : IDisposable
    {
        #region EventHandlers
        /// <summary>已连接远程服务器事件处理委托</summary>
        public delegate void ConnectedHandler(UdpClient client);

        /// <summary>已断开远程服务器事件处理委托</summary>
        public delegate void DisconnectedHandler(UdpClient client);

        /// <summary>收到数据事件处理委托</summary>
        public delegate void ReceivedHandler(UdpClient client, byte[] data);

        /// <summary>已发送数据事件处理委托</summary>
        public delegate void SentHandler(UdpClient client, byte[] data);

        /// <summary>已连接远程服务器事件</summary>
        public event ConnectedHandler? Connected;

        /// <summary>已连接断开远程服务器事件</summary>
        public event DisconnectedHandler? Disconnected;

        /// <summary>已发送数据事件</summary>
        public event SentHandler? Sent;

        /// <summary>收到数据事件</summary>
        public event ReceivedHandler? Received;

        /// <summary>
        /// Marks the session open before raising Connected, so a Disconnect called from a handler
        /// or later raises Disconnected exactly once.
        /// </summary>
        internal void OnConnected(UdpClient client)
        {
            Volatile.Write(ref _open, 1);
            Connected?.Invoke(client);
        }

        internal void OnDisconnected(UdpClient client)
        {
            Disconnected?.Invoke(client);
        }

        internal void OnSent(UdpClient client, byte[] data)
        {
            Sent?.Invoke(client, data);
        }

        /// <summary>
        /// Each data array passed here is a fresh copy made by CreateReceived, not the shared
        /// receive buffer.
        /// </summary>
        internal void OnReceived(UdpClient client, byte[] data)
        {
            Received?.Invoke(client, data);
        }
        #endregion

        /// <summary>
        /// UDP 会话唯一标识
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();

        /// <summary>
        /// 地址簇
        /// </summary>
        public AddressFamily AddressFamily { get; set; } = AddressFamily.InterNetwork;

        /// <summary>
        /// 远程 EndPoint
        /// EndPoint: 主机名称 + 传输层协议 + 端口号
        /// </summary>
        public EndPoint RemoteEndPoint { get; set; } = new IPEndPoint(IPAddress.Any, 8001);

        /// <summary>
        /// 客户端 Socket
        /// </summary>
        public Socket? Client { get; set; } = null;

        /// <summary>
        /// 连接超时
        /// </summary>
        public int ConnectTimeout { get; set; } = 10000;

        /// <summary>
        /// 发送数据超时，单位毫秒，-1 表示无限等待
        /// </summary>
        public int SendTimeout { get; set; } = -1;

        /// <summary>
        /// 接收数据超时，单位毫秒，-1 表示无限等待
        /// </summary>
        public int ReceiveTimeout { get; set; } = -1;

        /// <summary>
        /// Each receive path allocates a buffer of this many bytes when it starts; the
        /// ReceiveBufferSize setter keeps it positive.
        /// </summary>
        private int _receiveBufferSize = 8192;
        /// <summary>
        /// 1 while a receive loop runs, 0 otherwise; only TryBeginReceiveLoop and EndReceiveLoop
        /// change it.
        /// </summary>
        private int _receiveLoopState;
        /// <summary>
        /// 1 from OnConnected until Disconnect swaps it back to 0; this decides whether Disconnect
        /// raises Disconnected.
        /// </summary>
        private int _open;

        /// <summary>
        /// 是否已连接远程服务器
        /// 注意：UDP 是无连接协议，此属性仅表示本地是否已声明远端 EndPoint（已调用 Connect 并成功）。
        /// 如发送失败或超时会自动 Disconnect 清除此标志。
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // For a UDP socket, Connected reflects a successful connect call that fixed the
                // default peer, not any reply from it; the catch reads an ObjectDisposedException
                // from a closed socket as not connected.
                try { return Client?.Connected ?? false; } catch (ObjectDisposedException) { return false; }
            }
        }

        /// <summary>
        /// 数据接收缓冲区大小，必须大于 0
        /// </summary>
        public int ReceiveBufferSize
        {
            get => _receiveBufferSize;
            set
            {
                // Zero and negative sizes are rejected, so every receive buffer holds at least one
                // byte.
                if (value <= 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), "ReceiveBufferSize must be positive.");
                }

                _receiveBufferSize = value;
            }
        }

        /// <summary>
        /// 连接远程服务器
        /// </summary>
        public void Connect()
        {
            // A second call while the socket still reports connected keeps the existing socket and
            // raises no event.
            if (IsConnected)
            {
                return;
            }

            // Each attempt creates a new datagram socket and copies the timeouts now, so later
            // changes to SendTimeout or ReceiveTimeout affect only the next connect.
            Client = new Socket(AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            Client.SendTimeout = SendTimeout;
            Client.ReceiveTimeout = ReceiveTimeout;
            Client.TryEnableDontFragment();

            // Connecting a UDP socket sends nothing; it fixes the peer used by Send and Receive
            // and limits incoming datagrams to that peer.
            var asyncResult = Client.BeginConnect(RemoteEndPoint, null, null);

            var waitHandle = asyncResult.AsyncWaitHandle;
            {
                // ConnectTimeout is in milliseconds, and -1 makes WaitOne wait without limit. On
                // timeout the socket is closed before the TimeoutException, so Client never holds
                // a half-open socket.
                if (!waitHandle.WaitOne(ConnectTimeout, true))
                {
                    Disconnect();
                    throw new TimeoutException($"Connect Timeout: {ConnectTimeout} ms");
                }

                try
                {
                    // EndConnect rethrows any connect error; the catch below closes the socket and
                    // rethrows the error unchanged.
                    Client.EndConnect(asyncResult);
                    if (IsConnected)
                    {
                        OnConnected(this);
                    }
                    else
                    {
                        Disconnect();
                    }
                }
                catch
                {
                    Disconnect();
                    throw;
                }
            }
        }

        /// <summary>
        /// 异步连接远程服务器
        /// </summary>
        public async Task ConnectAsync()
        {
            if (IsConnected)
            {
                return;
            }

            Client = new Socket(AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            Client.SendTimeout = SendTimeout;
            Client.ReceiveTimeout = ReceiveTimeout;
            Client.TryEnableDontFragment();

            // -1 gives a token source with no timer, so the connect ends only by completing or
            // failing; any other value cancels after that many milliseconds.
            using var cts = ConnectTimeout == -1
                ? new CancellationTokenSource()
                : new CancellationTokenSource(ConnectTimeout);

            try
            {
                await Client.ConnectAsync(RemoteEndPoint, cts.Token)
                    .ConfigureAwait(false);
                if (IsConnected)
                {
                    OnConnected(this);
                }
                else
                {
                    await DisconnectAsync().ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (ConnectTimeout != -1)
            {
                // Cancellation becomes a TimeoutException only when a timer existed, matching the
                // synchronous Connect.
                await DisconnectAsync()
                    .ConfigureAwait(false);
                throw new TimeoutException($"Connect Timeout: {ConnectTimeout} ms");
            }
            catch
            {
                await DisconnectAsync().ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>
        /// 连接远端并启动接收
        /// </summary>
        public void ConnectAndReceive()
        {
            Connect();
            // The loop starts only if the connect succeeded and no other loop holds
            // _receiveLoopState; otherwise the call just connects.
            if (IsConnected && TryBeginReceiveLoop())
            {
                try
                {
                    // A background thread does not keep the process alive once it is the only
                    // thread left running.
                    var receiveThread = new Thread(ReceiveLoop)
                    {
                        IsBackground = true
                    };
                    receiveThread.Start();
                }
                catch
                {
                    // If the thread cannot start, the claim is released so a later call can start
                    // a loop.
                    EndReceiveLoop();
                    throw;
                }
            }
        }

        /// <summary>
        /// 连接远端并启动接收（异步）
        /// </summary>
        public async Task ConnectAndReceiveAsync()
        {
            await ConnectAsync().ConfigureAwait(false);
            if (IsConnected && TryBeginReceiveLoop())
            {
                // The loop task is not awaited. It catches its own errors, including exceptions
                // from Received handlers, disconnects, and releases the claim in its finally
                // block.
                _ = ReceiveLoopAsync();
            }
        }

        /// <summary>
        /// 安全地断开 ID 对应会话的所有连接
        /// </summary>
        public void Disconnect()
        {
            // Swapping _open to 0 atomically means only the first of several repeated or
            // concurrent calls raises Disconnected.
            var waid = Interlocked.Exchange(ref _open, 0) == 1;

            // Closing the socket makes IsConnected false, which ends any receive loop at its next
            // check or failed receive.
            Client?.SafeClose();

            if (waid)
            {
                OnDisconnected(this);
            }
        }

        /// <summary>
        /// 安全地断开 ID 对应会话的所有连接（异步）
        /// </summary>
        public Task DisconnectAsync()
        {
            // Runs synchronously; the returned task is already complete.
            Disconnect();
            return Task.CompletedTask;
        }

        /// <summary>
        /// 发送数据（阻塞）
        /// </summary>
        /// <param name="data">数据</param>
        /// <returns></returns>
        public bool Send(byte[] data)
        {
            // Send connects on demand. If that connect throws, the exception reaches the caller; a
            // failed send below returns false instead.
            if (!IsConnected)
            {
                Connect();
            }

            if (!IsConnected)
            {
                return false;
            }

            try
            {
                // A connected UDP socket sends to RemoteEndPoint without naming it. Any send error
                // closes the session, so the next Send reconnects with a new socket.
                Client!.Send(data, SocketFlags.None);
                OnSent(this, data);
                return true;
            }
            catch
            {
                Disconnect();
                return false;
            }
        }

        /// <summary>
        /// 发送数据（异步）
        /// </summary>
        /// <param name="data">数据</param>
        /// <returns></returns>
        public async Task<bool> SendAsync(byte[] data)
        {
            if (!IsConnected)
            {
                await ConnectAsync().ConfigureAwait(false);
            }

            if (!IsConnected)
            {
                return false;
            }

            try
            {
                // Same contract as Send: an error disconnects and yields false rather than an
                // exception.
                await Client!.SendAsync(data, SocketFlags.None)
                    .ConfigureAwait(false);

                OnSent(this, data);
                return true;
            }
            catch
            {
                await DisconnectAsync().ConfigureAwait(false);
                return false;
            }
        }

        /// <summary>
        /// 接收数据（阻塞）
        /// </summary>
        /// <returns></returns>
        public void Receive()
        {
            // Returns at once if a loop already runs; otherwise blocks the caller until the
            // session disconnects.
            if (!TryBeginReceiveLoop())
            {
                return;
            }

            ReceiveLoop();
        }

        /// <summary>
        /// 接收数据（异步）
        /// </summary>
        /// <returns></returns>
        public Task ReceiveAsync()
        {
            // The returned task completes when the loop ends; it is already complete if another
            // loop holds the claim.
            if (!TryBeginReceiveLoop())
            {
                return Task.CompletedTask;
            }

            return ReceiveLoopAsync();
        }

        private void ReceiveLoop()
        {
            try
            {
                // Without a connected socket the loop ends at once, and the finally block still
                // releases the claim.
                if (!IsConnected)
                {
                    return;
                }

                // One buffer serves every receive. CreateReceived copies each datagram out, so
                // handlers may keep the arrays they get.
                var buffer = new byte[ReceiveBufferSize];

                while (IsConnected)
                {
                    try
                    {
                        // With ReceiveTimeout set, a quiet peer makes this throw, and the catch
                        // ends the session just as it does for a socket error.
                        int received = Client!.Receive(buffer, SocketFlags.None);
                        // A zero-byte datagram yields null and raises no event.
                        byte[]? data = CreateReceived(buffer, received);
                        if (data == null)
                        {
                            continue;
                        }

                        OnReceived(this, data);
                    }
                    catch
                    {
                        Disconnect();
                        break;
                    }
                }
            }
            finally
            {
                // Runs on every exit path, so a later Receive, ReceiveAsync or ConnectAndReceive
                // can start a new loop.
                EndReceiveLoop();
            }
        }

        private async Task ReceiveLoopAsync()
        {
            try
            {
                if (!IsConnected)
                {
                    return;
                }

                var receiveBuffer = new byte[ReceiveBufferSize];

                while (IsConnected)
                {
                    try
                    {
                        // Socket.ReceiveTimeout applies only to synchronous receives, so this
                        // await waits until data arrives or the socket closes.
                        int received = await Client!.ReceiveAsync(receiveBuffer, SocketFlags.None)
                            .ConfigureAwait(false);
                        byte[]? data = CreateReceived(receiveBuffer, received);
                        if (data == null)
                        {
                            continue;
                        }

                        OnReceived(this, data);
                    }
                    catch
                    {
                        Disconnect();
                        break;
                    }
                }
            }
            finally
            {
                EndReceiveLoop();
            }
        }

        /// <summary>
        /// 发送数据并接收响应（阻塞）
        /// </summary>
        /// <param name="data">发送数据</param>
        /// <returns></returns>
        public byte[]? SendAndReceive(byte[] data)
        {
            // Send may connect first. A false result means no datagram was sent, and no receive is
            // attempted.
            if (!Send(data))
            {
                return null;
            }

            try
            {
                var receiveBuffer = new byte[ReceiveBufferSize];
                // Blocks for the next datagram from the connected peer, bounded by the socket's
                // ReceiveTimeout; a timeout or error disconnects and is rethrown to the caller.
                int received = Client!.Receive(receiveBuffer, SocketFlags.None);
                byte[]? result = CreateReceived(receiveBuffer, received);
                // An empty reply returns null but leaves the session open.
                if (result == null)
                {
                    return null;
                }

                OnReceived(this, result);
                return result;
            }
            catch
            {
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// 发送数据并接收响应（异步）
        /// </summary>
        /// <param name="data">发送数据</param>
        /// <returns></returns>
        public async Task<byte[]?> SendAndReceiveAsync(byte[] data)
        {
            if (!await SendAsync(data).ConfigureAwait(false))
            {
                return null;
            }

            try
            {
                var receiveBuffer = new byte[ReceiveBufferSize];
                // Async receives ignore the socket timeout, so a token enforces ReceiveTimeout
                // here; values of zero or below leave the wait unlimited. Cancellation falls into
                // the catch, which disconnects and rethrows.
                using var cts = new CancellationTokenSource();
                if (ReceiveTimeout > 0)
                {
                    cts.CancelAfter(ReceiveTimeout);
                }

                int received = await Client!.ReceiveAsync(receiveBuffer, SocketFlags.None, cts.Token)
                    .ConfigureAwait(false);
                byte[]? result = CreateReceived(receiveBuffer, received);
                if (result == null)
                {
                    return null;
                }

                OnReceived(this, result);
                return result;
            }
            catch
            {
                await DisconnectAsync().ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>
        /// Returns a new array holding exactly the first receivedLength bytes of buffer, or null
        /// when nothing was received. Example: a 5-byte datagram in an 8192-byte buffer gives a
        /// 5-byte array.
        /// </summary>
        private static byte[]? CreateReceived(byte[] buffer, int receivedLength)
        {
            if (receivedLength == 0)
            {
                return null;
            }

            var received = new byte[receivedLength];
            Buffer.BlockCopy(buffer, 0, received, 0, receivedLength);
            return received;
        }

        /// <summary>
        /// Disposable
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose Pattern
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Only the disposing path closes the socket; Disconnect raises Disconnected if the
            // session was open.
            if (disposing)
            {
                Disconnect();
            }
        }

        private bool TryBeginReceiveLoop()
        {
            // Claims the loop slot atomically and succeeds only on the move from 0 to 1, so two
            // racing starters get exactly one winner.
            return Interlocked.CompareExchange(ref _receiveLoopState, 1, 0) == 0;
        }

        private void EndReceiveLoop()
        {
            Volatile.Write(ref _receiveLoopState, 0);
        }
    }
}
