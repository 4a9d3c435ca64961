/*
 * Wraps a TCP socket with blocking and async connect, send and receive calls, raising Connected,
 * Sent, Received and Disconnected events. It can dial out to RemoteEndPoint itself, or be given an
 * already accepted socket by TcpServer, which then calls OnConnected. Two interlocked flags carry
 * the shared state: _open makes Disconnected fire at most once per connection that raised
 * Connected, and _receiveLoopState lets only one receive loop run at a time. Send calls connect on
 * demand, and failures while sending or receiving end in Disconnect.
 */
using Common.Net.Extensions;
using System.Net;
using System.Net.Sockets;

namespace Common.Net.Tcp
{
    public class TcpClient : IDisposable
    {
        public Guid Id { get; } = Guid.NewGuid();
        public Socket Client { get; set; } = null;
        /// <summary>
        /// Default target when none is set; each connect builds its socket for this endpoint's
        /// address family.
        /// </summary>
        public EndPoint RemoteEndPoint { get; set; } = new IPEndPoint(IPAddress.Any, 8001);
        /// <summary>
        /// Milliseconds; -1 makes both Connect and ConnectAsync wait without limit.
        /// </summary>
        public int ConnectTimeout { get; set; } = 10000;
        /// <summary>
        /// Milliseconds copied onto each new socket before connecting; -1 leaves blocking calls
        /// without a time limit. A positive ReceiveTimeout also bounds the wait in
        /// SendAndReceiveAsync.
        /// </summary>
        public int SendTimeout { get; set; } = -1;
        public int ReceiveTimeout { get; set; } = -1;
        /// <summary>
        /// Each receive loop or SendAndReceive call allocates its buffer once at this size, so a
        /// change only affects loops and calls started afterwards.
        /// </summary>
        public int ReceiveBufferSize
        {
            get
            {
                return _receiveBufferSize;
            }
            set
            {
                if (value <= 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), "ReceiveBufferSize must be positive.");
                }

                _receiveBufferSize = value;
            }
        }
        private int _receiveBufferSize = 8192;
        /// <summary>
        /// 1 while a receive loop owns the socket and 0 otherwise; it changes only through
        /// TryBeginReceiveLoop and EndReceiveLoop.
        /// </summary>
        private int _receiveLoopState;
        /// <summary>
        /// 1 between a raised Connected and the next Disconnect. Disconnect swaps it to 0, so
        /// Disconnected is raised once even when several paths disconnect.
        /// </summary>
        private int _open;

        public event ConnectedHandler? Connected;
        public event DisconnectedHandler? Disconnected;
        public event SentHandler? Sent;
        public event ReceivedHandler? Received;

        public delegate void ConnectedHandler(TcpClient client);
        public delegate void DisconnectedHandler(TcpClient client);
        public delegate void SentHandler(TcpClient client, byte[] data);
        public delegate void ReceivedHandler(TcpClient client, byte[] data);

        /// <summary>
        /// Internal so TcpServer can mark an accepted socket as open. The flag is set before
        /// handlers run, so a handler that disconnects already triggers Disconnected.
        /// </summary>
        internal void OnConnected(TcpClient client)
        {
            Volatile.Write(ref _open, 1);
            Connected?.Invoke(client);
        }

        internal void OnDisconnected(TcpClient client)
        {
            Disconnected?.Invoke(client);
        }

        internal void OnSent(TcpClient client, byte[] data)
        {
            Sent?.Invoke(client, data);
        }

        internal void OnReceived(TcpClient client, byte[] data)
        {
            Received?.Invoke(client, data);
        }

        /// <summary>
        /// Reports Socket.Connected, which reflects the last operation instead of probing the peer.
        /// A null or disposed socket counts as disconnected.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                try
                {
                    return Client?.Connected ?? false;
                }
                catch (ObjectDisposedException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns at once when already connected; otherwise each call creates a new socket that
        /// replaces Client.
        /// </summary>
        public void Connect()
        {
            if (IsConnected)
                return;

            Client = new Socket(RemoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            Client.SendTimeout = SendTimeout;
            Client.ReceiveTimeout = ReceiveTimeout;

            // The begin/end pattern lets the wait be bounded by ConnectTimeout; with -1, WaitOne
            // waits indefinitely.
            var ar = Client.BeginConnect(RemoteEndPoint, null, null);
            var wh = ar.AsyncWaitHandle;
            if (!wh.WaitOne(ConnectTimeout, true))
            {
                // Connected was never raised here, so _open is still 0 and this Disconnect closes
                // the socket without raising Disconnected.
                Disconnect();
                throw new TimeoutException($"Connect Timeout: {ConnectTimeout} ms");
            }
            else
            {
                try
                {
                    // EndConnect surfaces any connect error, which is rethrown after the socket is
                    // closed.
                    Client.EndConnect(ar);
                    if (IsConnected)
                        OnConnected(this);
                    else
                        Disconnect();
                }
                catch
                {
                    Disconnect();
                    throw;
                }
            }
        }

        public async Task ConnectAsync()
        {
            if (IsConnected)
                return;

            Client = new Socket(RemoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            Client.SendTimeout = SendTimeout;
            Client.ReceiveTimeout = ReceiveTimeout;

            // With -1 the source never cancels, and the exception filter below then lets any
            // cancellation fall through to the general handler.
            using var cts = ConnectTimeout == -1
                ? new CancellationTokenSource()
                : new CancellationTokenSource(ConnectTimeout);

            try
            {
                await Client.ConnectAsync(RemoteEndPoint, cts.Token).ConfigureAwait(false);
                if (IsConnected)
                    OnConnected(this);
                else
                    await DisconnectAsync().ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ConnectTimeout != -1)
            {
                // A timed-out connect is reported as TimeoutException, matching Connect.
                await DisconnectAsync().ConfigureAwait(false);
                throw new TimeoutException($"Connect Timeout: {ConnectTimeout} ms");
            }
            catch
            {
                await DisconnectAsync().ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>
        /// Connects by blocking, then runs the receive loop on a background thread. If a loop is
        /// already running, no second one starts.
        /// </summary>
        public void ConnectAndReceive()
        {
            Connect();

            if (IsConnected && TryBeginReceiveLoop())
            {
                try
                {
                    var thread = new Thread(ReceiveLoop)
                    {
                        IsBackground = true
                    };

                    thread.Start();
                }
                catch
                {
                    // Creating or starting the thread failed, so the loop flag is released here;
                    // otherwise every later receive call would be refused.
                    EndReceiveLoop();
                    throw;
                }
            }
        }

        /// <summary>
        /// The async receive loop is started without being awaited. It catches its own receive
        /// errors and releases the loop flag when it ends.
        /// </summary>
        public async Task ConnectAndReceiveAsync()
        {
            await ConnectAsync().ConfigureAwait(false);

            if (IsConnected && TryBeginReceiveLoop())
            {
                _ = ReceiveLoopAsync();
            }
        }

        /// <summary>
        /// Can be called repeatedly. The socket is passed to SafeClose each time, but Disconnected
        /// fires only for the call that finds _open at 1.
        /// </summary>
        public void Disconnect()
        {
            var wasConnected = Interlocked.Exchange(ref _open, 0) == 1;

            Client?.SafeClose();

            if (wasConnected)
                OnDisconnected(this);
        }

        /// <summary>
        /// Completes synchronously, doing exactly what Disconnect does.
        /// </summary>
        public Task DisconnectAsync()
        {
            Disconnect();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Connects first if needed, and connect errors such as a timeout reach the caller as
        /// exceptions. The loop keeps sending the remainder until every byte is out; for example,
        /// 10000 bytes accepted as 6000 then 4000 end with totalSent 10000. A zero return becomes
        /// ConnectionReset, so the catch disconnects and returns false. An empty array sends
        /// nothing yet still raises Sent and returns true.
        /// </summary>
        public bool Send(byte[] data)
        {
            if (!IsConnected)
                Connect();
            if (!IsConnected)
                return false;

            try
            {
                var totalSent = 0;
                while (totalSent < data.Length)
                {
                    var sent = Client.Send(data, totalSent, data.Length - totalSent, SocketFlags.None);
                    if (sent <= 0)
                    {
                        throw new SocketException((int)SocketError.ConnectionReset);
                    }

                    totalSent += sent;
                }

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
        /// Same sequence as Send using the async socket API. ConnectAsync errors reach the caller,
        /// while send errors yield false after disconnecting.
        /// </summary>
        public async Task<bool> SendAsync(byte[] data)
        {
            if (!IsConnected)
                await ConnectAsync().ConfigureAwait(false);
            if (!IsConnected)
                return false;

            try
            {
                var totalSent = 0;
                while (totalSent < data.Length)
                {
                    var sent = await Client.SendAsync(
                        data.AsMemory(totalSent, data.Length - totalSent),
                        SocketFlags.None).ConfigureAwait(false);

                    if (sent <= 0)
                    {
                        throw new SocketException((int)SocketError.ConnectionReset);
                    }

                    totalSent += sent;
                }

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
        /// Runs the receive loop on the caller's thread until the connection ends, and returns at
        /// once if another loop is active. TcpServer runs this on one thread per accepted client.
        /// </summary>
        public void Receive()
        {
            if (!TryBeginReceiveLoop())
                return;

            ReceiveLoop();
        }

        public Task ReceiveAsync()
        {
            if (!TryBeginReceiveLoop())
                return Task.CompletedTask;

            return ReceiveLoopAsync();
        }

        /// <summary>
        /// One buffer is reused across reads, and Received gets a fresh array per chunk, so
        /// handlers may keep the data. A null result means the peer closed. An exception, including
        /// a receive timeout, also ends the loop, and both paths disconnect. The finally releases
        /// the loop flag on every exit, including the early return when not connected.
        /// </summary>
        private void ReceiveLoop()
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
                        var result = ReceivePacket(receiveBuffer);
                        if (result == null)
                        {
                            Disconnect();
                            break;
                        }

                        OnReceived(this, result);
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
        /// Async counterpart of ReceiveLoop with the same exit rules. Socket.ReceiveTimeout applies
        /// only to synchronous receives, so it does not bound these reads.
        /// </summary>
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
                        var result = await ReceivePacketAsync(receiveBuffer).ConfigureAwait(false);
                        if (result == null)
                        {
                            Disconnect();
                            break;
                        }

                        OnReceived(this, result);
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
        /// Sends, then reads one chunk directly, without claiming the receive loop flag. It returns
        /// null if the send failed or the peer closed. Receive errors disconnect and are rethrown,
        /// unlike Send's false.
        /// </summary>
        public byte[]? SendAndReceive(byte[] data)
        {
            if (!Send(data))
                return null;

            try
            {
                var receiveBuffer = new byte[ReceiveBufferSize];
                var result = ReceivePacket(receiveBuffer);
                if (result == null)
                {
                    Disconnect();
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

        public async Task<byte[]?> SendAndReceiveAsync(byte[] data)
        {
            if (!await SendAsync(data).ConfigureAwait(false))
                return null;

            try
            {
                var receiveBuffer = new byte[ReceiveBufferSize];
                // The wait is bounded by ReceiveTimeout when positive; otherwise -1 ms means no
                // limit. On expiry WaitAsync throws TimeoutException, which the catch turns into a
                // disconnect before rethrowing.
                var result = await ReceivePacketAsync(receiveBuffer)
                    .WaitAsync(TimeSpan.FromMilliseconds(ReceiveTimeout > 0 ? ReceiveTimeout : -1)).ConfigureAwait(false);
                if (result == null)
                {
                    await DisconnectAsync().ConfigureAwait(false);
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
        /// A zero-length read means the peer has closed, and null is returned. Otherwise it blocks
        /// for a first chunk, then drains what the socket already holds, so the result follows what
        /// had arrived by then, not send boundaries. Example: with an 8192-byte buffer, a first
        /// read of 8192 with Available at 3000 sizes the stream at 11192. The next read adds 3000
        /// and Available drops to 0, giving 11192 bytes.
        /// </summary>
        private byte[]? ReceivePacket(byte[] buffer)
        {
            var receivedLength = Client.Receive(buffer, SocketFlags.None);
            if (receivedLength == 0)
            {
                return null;
            }

            // Everything arrived in one read, so only the used prefix is copied out and the shared
            // buffer stays free for reuse.
            if (Client.Available == 0)
            {
                var result = new byte[receivedLength];
                Buffer.BlockCopy(buffer, 0, result, 0, receivedLength);
                return result;
            }

            using var stream = new MemoryStream(receivedLength + Client.Available);
            stream.Write(buffer, 0, receivedLength);

            // Available is re-read on each round. A zero-length read during the drain also means
            // the peer closed, and the data gathered so far is dropped.
            while (Client.Available > 0)
            {
                receivedLength = Client.Receive(buffer, SocketFlags.None);
                if (receivedLength == 0)
                {
                    return null;
                }

                stream.Write(buffer, 0, receivedLength);
            }

            return stream.ToArray();
        }

        /// <summary>
        /// Same chunking as ReceivePacket, using async reads.
        /// </summary>
        private async Task<byte[]?> ReceivePacketAsync(byte[] buffer)
        {
            var receivedLength = await Client.ReceiveAsync(
                new ArraySegment<byte>(buffer),
                SocketFlags.None).ConfigureAwait(false);

            if (receivedLength == 0)
            {
                return null;
            }

            if (Client.Available == 0)
            {
                var result = new byte[receivedLength];
                Buffer.BlockCopy(buffer, 0, result, 0, receivedLength);
                return result;
            }

            using var stream = new MemoryStream(receivedLength + Client.Available);
            await stream.WriteAsync(buffer, 0, receivedLength).ConfigureAwait(false);

            while (Client.Available > 0)
            {
                receivedLength = await Client.ReceiveAsync(
                    new ArraySegment<byte>(buffer),
                    SocketFlags.None).ConfigureAwait(false);

                if (receivedLength == 0)
                {
                    return null;
                }

                await stream.WriteAsync(buffer, 0, receivedLength).ConfigureAwait(false);
            }

            return stream.ToArray();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposing only disconnects, so Disconnected is raised if the connection was open, and
        /// event subscriptions stay in place.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Disconnect();
            }
        }

        /// <summary>
        /// Returns true only for the caller that switches the flag from 0 to 1; each true must be
        /// matched by an EndReceiveLoop.
        /// </summary>
        private bool TryBeginReceiveLoop()
        {
            return Interlocked.CompareExchange(
                ref _receiveLoopState,
                1,
                0) == 0;
        }

        private void EndReceiveLoop()
        {
            Volatile.Write(ref _receiveLoopState, 0);
        }
    }
}
