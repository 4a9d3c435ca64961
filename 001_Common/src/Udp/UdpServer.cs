/*
 * Binds one datagram socket to LocalEndPoint and exchanges datagrams with any peer, sending either
 * to an explicit endpoint or to RemoteEndPoint and raising events for start, stop, send and
 * receive. Start creates and binds a fresh socket and then sets IsRunning. Send and SendAsync
 * start the server on demand, and any send failure stops it. Receive loops run while IsRunning is
 * true, report each datagram together with its sender, and ignore errors until Stop clears the
 * flag and closes the socket. _receiveLoopState allows only one loop at a time.
 */
using Common.Net.Extensions;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Common.Net.Udp
{
#pragma warning disable CA1716 // 标识符与命名空间和类型发生冲突
    /// <summary>
    /// UDP 服务端
    /// </summary>
    public class UdpServer() : IDisposable
#pragma warning restore CA1716 // 标识符与命名空间和类型发生冲突
    {
        #region EventHandlers
        /// <summary>收到数据事件处理委托</summary>
        public delegate void ReceivedHandler(UdpServer server, byte[] data, EndPoint point);

        /// <summary>已发送数据事件处理委托</summary>
        public delegate void SentHandler(UdpServer server, byte[] data, EndPoint point);

        /// <summary>已启动事件处理委托</summary>
        public delegate void StartedHandler(UdpServer server);

        /// <summary>已停止事件处理委托</summary>
        public delegate void StoppedHandler(UdpServer server);

        /// <summary>已启动事件</summary>
        public event StartedHandler? Started;

        /// <summary>已断开事件</summary>
        public event StoppedHandler? Stopped;

        /// <summary>已发送数据事件</summary>
        public event SentHandler? Sent;

        /// <summary>收到数据事件</summary>
        public event ReceivedHandler? Received;

        internal void OnStarted(UdpServer server)
        {
            Started?.Invoke(server);
        }

        internal void OnStopped(UdpServer server)
        {
            Stopped?.Invoke(server);
        }

        internal void OnSent(UdpServer server, byte[] data, EndPoint point)
        {
            Sent?.Invoke(server, data, point);
        }

        internal void OnReceived(UdpServer server, byte[] data, EndPoint point)
        {
            Received?.Invoke(server, data, point);
        }
        #endregion

        /// <summary>
        /// UDP 会话唯一标识
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();

        /// <summary>
        /// 监听的 EndPoint
        /// EndPoint: 主机名称 + 传输层协议 + 端口号
        /// </summary>
        public EndPoint LocalEndPoint { get; set; } = new IPEndPoint(IPAddress.Any, 9002);

        /// <summary>
        /// 默认发送目标的远程 EndPoint
        /// EndPoint: 主机名称 + 传输层协议 + 端口号
        /// </summary>
        public EndPoint RemoteEndPoint { get; set; } = new IPEndPoint(IPAddress.Any, 9003);

        /// <summary>
        /// 服务端 Socket
        /// </summary>
        public Socket? Server { get; set; } = null;

        /// <summary>
        /// 发送数据超时，单位毫秒，-1 表示无限等待。
        /// </summary>
        public int SendTimeout { get; set; } = -1;

        /// <summary>
        /// 接收数据超时，单位毫秒，-1 表示无限等待。
        /// </summary>
        public int ReceiveTimeout { get; set; } = -1;

        /// <summary>
        /// Each receive path allocates a buffer of this many bytes when it starts; the
        /// ReceiveBufferSize setter keeps it positive.
        /// </summary>
        private int _receiveBufferSize = 8192;
        private int _receiveLoopState;
        /// <summary>
        /// Volatile, so a loop on another thread sees Stop's write without locking; here running is
        /// this flag, not a property of the socket.
        /// </summary>
        private volatile bool _isRunning;

        /// <summary>
        /// 是否正在运行
        /// </summary>
        public bool IsRunning
        {
            get => _isRunning;
            // Writing the property directly changes only the flag and leaves the socket as it is.
            set => _isRunning = value;
        }

        /// <summary>
        /// 数据接收缓冲区大小，必须大于 0。
        /// </summary>
        public int ReceiveBufferSize
        {
            get => _receiveBufferSize;
            set
            {
                if (value <= 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), "ReceiveBufferSize must be positive.");
                }

                _receiveBufferSize = value;
            }
        }

        /// <summary>
        /// 启动 UDP 服务端（绑定本地端口）
        /// </summary>
        public void Start()
        {
            // Start does nothing while running, so repeated calls keep the bound socket.
            if (IsRunning)
            {
                return;
            }

            // A socket left over from an earlier run is closed before the new one is created.
            Server?.SafeClose();

            // The socket's address family follows LocalEndPoint, so an IPv6 endpoint gives an IPv6
            // socket.
            Server = new Socket(LocalEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            Server.SendTimeout = SendTimeout;
            Server.ReceiveTimeout = ReceiveTimeout;
            Server.TryEnableDontFragment();

            try
            {
                // IsRunning becomes true only after a successful bind. A bind failure, such as a
                // port already in use, closes the socket and rethrows with the flag still false.
                Server.Bind(LocalEndPoint);
                IsRunning = true;
                OnStarted(this);
            }
            catch
            {
                Server.SafeClose();
                throw;
            }
        }

        /// <summary>
        /// 异步启动 UDP 服务端（绑定本地端口）
        /// </summary>
        public Task StartAsync()
        {
            // Start is synchronous; the returned task is already complete.
            Start();
            return Task.CompletedTask;
        }

        /// <summary>
        /// 启动 UDP 服务端（绑定本地端口）并启动接收
        /// </summary>
        public void StartAndReceive()
        {
            Start();
            // Starts a background receive thread only if the bind succeeded and no other loop is
            // running.
            if (IsRunning && TryBeginReceiveLoop())
            {
                try
                {
                    var receiveThread = new Thread(ReceiveLoop)
                    {
                        IsBackground = true
                    };
                    receiveThread.Start();
                }
                catch
                {
                    // Releases the loop claim if the thread could not start.
                    EndReceiveLoop();
                    throw;
                }
            }
        }

        /// <summary>
        /// 异步启动 UDP 服务端（绑定本地端口）并启动接收
        /// </summary>
        public async Task StartAndReceiveAsync()
        {
            await StartAsync().ConfigureAwait(false);
            if (IsRunning && TryBeginReceiveLoop())
            {
                // The loop task is not awaited; it runs until Stop and then releases the claim in
                // its finally block.
                _ = ReceiveLoopAsync();
            }
        }

        /// <summary>
        /// 停止 UDP 服务端
        /// </summary>
        public void Stop()
        {
            // Stopped is raised only when the server was running, so repeated Stop or Dispose
            // calls raise it at most once per run.
            var wasRunning = IsRunning;

            // The flag is cleared before the socket closes, so a loop whose pending receive fails
            // on the closed socket sees IsRunning false and exits instead of retrying.
            IsRunning = false;

            Server?.SafeClose();

            if (wasRunning)
            {
                OnStopped(this);
            }
        }

        /// <summary>
        /// 停止 UDP 服务端（异步）
        /// </summary>
        public Task StopAsync()
        {
            Stop();
            return Task.CompletedTask;
        }

        /// <summary>
        /// 发送数据（阻塞）
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="remote">远程 EndPoint</param>
        /// <returns></returns>
        public bool Send(byte[] data, EndPoint remote)
        {
            // Sending starts the server on demand. A Start failure propagates to the caller, while
            // a send failure below stops the server and returns false.
            if (!IsRunning)
            {
                Start();
            }

            if (!IsRunning)
            {
                return false;
            }

            try
            {
                // SendTo needs no connected peer, so each datagram can go to a different endpoint.
                // Any failure stops the whole server and ends its receive loops.
                Server!.SendTo(data, SocketFlags.None, remote);
                OnSent(this, data, remote);
                return true;
            }
            catch
            {
                Stop();
                return false;
            }
        }

        /// <summary>
        /// 发送数据（阻塞）
        /// </summary>
        /// <param name="data">数据</param>
        /// <returns></returns>
        public bool Send(byte[] data) => Send(data, RemoteEndPoint);

        /// <summary>
        /// 发送数据（异步）
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="remote">远程 EndPoint</param>
        /// <returns></returns>
        public async Task<bool> SendAsync(byte[] data, EndPoint remote)
        {
            if (!IsRunning)
            {
                await StartAsync().ConfigureAwait(false);
            }

            if (!IsRunning)
            {
                return false;
            }

            try
            {
                // As in Send, one failed datagram stops the server and returns false.
                await Server!.SendToAsync(data, SocketFlags.None, remote)
                    .ConfigureAwait(false);

                OnSent(this, data, remote);
                return true;
            }
            catch
            {
                await StopAsync().ConfigureAwait(false);
                return false;
            }
        }

        /// <summary>
        /// 发送数据（异步）
        /// </summary>
        /// <param name="data">数据</param>
        /// <returns></returns>
        public async Task<bool> SendAsync(byte[] data) => await SendAsync(data, RemoteEndPoint).ConfigureAwait(false);

        /// <summary>
        /// 接收数据（阻塞）
        /// </summary>
        /// <returns></returns>
        public void Receive()
        {
            // Returns at once if a loop already runs; otherwise blocks the caller until Stop.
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
                // One buffer is reused for every datagram; CreateReceived gives handlers their own
                // copy.
                var buffer = new byte[ReceiveBufferSize];

                while (IsRunning)
                {
                    // A fresh endpoint is created on each pass because ReceiveFrom overwrites it
                    // with the sender's address.
                    EndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);
                    try
                    {
                        // With ReceiveTimeout set, a quiet period makes this throw; while the
                        // server runs, the catch ignores that and waits again.
                        int received = Server!.ReceiveFrom(buffer, SocketFlags.None, ref endPoint);
                        byte[]? data = CreateReceived(buffer, received);
                        if (data == null)
                        {
                            continue;
                        }

                        OnReceived(this, data, endPoint);
                    }
                    catch
                    {
                        // Errors are ignored while running, including exceptions thrown by
                        // Received handlers; only an error after Stop ends the loop here.
                        if (!IsRunning)
                        {
                            break;
                        }
                    }
                }
            }
            finally
            {
                // Runs on every exit path, so a later Receive, ReceiveAsync or StartAndReceive can
                // start a new loop.
                EndReceiveLoop();
            }
        }

        private async Task ReceiveLoopAsync()
        {
            try
            {
                var receiveBuffer = new byte[ReceiveBufferSize];

                while (IsRunning)
                {
                    try
                    {
                        // The endpoint argument only tells the socket which address type to fill.
                        // The sender comes back in result.RemoteEndPoint, and ReceiveTimeout does
                        // not bound this asynchronous wait.
                        var result = await Server!.ReceiveFromAsync(receiveBuffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0))
                            .ConfigureAwait(false);

                        byte[]? data = CreateReceived(receiveBuffer, result.ReceivedBytes);
                        if (data == null)
                        {
                            continue;
                        }

                        OnReceived(this, data, result.RemoteEndPoint);
                    }
                    catch
                    {
                        if (!IsRunning)
                        {
                            break;
                        }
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
        /// <param name="remote">远程 EndPoint</param>
        /// <returns></returns>
        public byte[]? SendAndReceive(byte[] data, EndPoint remote)
        {
            // If Send fails, the server has already been stopped, and null is returned without
            // receiving.
            if (!Send(data, remote))
            {
                return null;
            }

            EndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                var receiveBuffer = new byte[ReceiveBufferSize];
                // Takes the next datagram from any sender, which need not be remote; the actual
                // sender is passed to Received. A timeout or error here stops the server and is
                // rethrown.
                int received = Server!.ReceiveFrom(receiveBuffer, SocketFlags.None, ref endPoint);
                byte[]? result = CreateReceived(receiveBuffer, received);
                if (result == null)
                {
                    return null;
                }

                OnReceived(this, result, endPoint);
                return result;
            }
            catch
            {
                Stop();
                throw;
            }
        }

        /// <summary>
        /// 发送数据并接收响应（阻塞）
        /// </summary>
        /// <param name="data">发送数据</param>
        /// <returns></returns>
        public byte[]? SendAndReceive(byte[] data) => SendAndReceive(data, RemoteEndPoint);

        /// <summary>
        /// 发送数据并接收响应（异步）
        /// </summary>
        /// <param name="data">发送数据</param>
        /// <param name="remote">远程 EndPoint</param>
        /// <returns></returns>
        public async Task<byte[]?> SendAndReceiveAsync(byte[] data, EndPoint remote)
        {
            if (!await SendAsync(data, remote).ConfigureAwait(false))
            {
                return null;
            }

            try
            {
                var receiveBuffer = new byte[ReceiveBufferSize];
                // Async receives ignore the socket timeout, so a token cancels after
                // ReceiveTimeout milliseconds when that value is above zero. Cancellation reaches
                // the catch, which stops the server and rethrows.
                using var cts = new CancellationTokenSource();
                if (ReceiveTimeout > 0)
                {
                    cts.CancelAfter(ReceiveTimeout);
                }

                var res = await Server!.ReceiveFromAsync(receiveBuffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), cts.Token)
                    .ConfigureAwait(false);
                byte[]? result = CreateReceived(receiveBuffer, res.ReceivedBytes);
                if (result == null)
                {
                    return null;
                }

                OnReceived(this, result, res.RemoteEndPoint);
                return result;
            }
            catch
            {
                await StopAsync().ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>
        /// 发送数据并接收响应（异步）
        /// </summary>
        /// <param name="data">发送数据</param>
        /// <returns></returns>
        public async Task<byte[]?> SendAndReceiveAsync(byte[] data) => await SendAndReceiveAsync(data, RemoteEndPoint);

        /// <summary>
        /// Copies the first receivedLength bytes into a new array, or returns null for an empty
        /// datagram so callers raise no event. Example: 12 bytes received into an 8192-byte buffer
        /// give a 12-byte array.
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
        /// Disposable Pattern
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing stops the server, raising Stopped if it was running.
                Stop();
            }
        }

        private bool TryBeginReceiveLoop()
        {
            // An atomic 0-to-1 claim shared by the thread, task and blocking receive paths.
            return Interlocked.CompareExchange(ref _receiveLoopState, 1, 0) == 0;
        }

        private void EndReceiveLoop()
        {
            // Frees the claim; called from each loop's finally block and when a receive thread
            // fails to start.
            Volatile.Write(ref _receiveLoopState, 0);
        }
    }
}
