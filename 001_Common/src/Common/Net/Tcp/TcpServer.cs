/*
 * Listens on LocalEndPoint and turns each accepted socket into a TcpClient whose receive loop runs
 * on its own background thread or task. Start binds and listens, and the accept loop runs while
 * IsRunning holds. Stop clears IsRunning before closing the listener, so the accept call that then
 * fails ends the loop instead of being retried. Clients holds the live connections: it is guarded
 * by locking the list itself, filled on accept and emptied through each client's Disconnected
 * event. _acceptLoopState keeps a second accept loop from starting.
 */
using Common.Net.Extensions;
using System.Net;
using System.Net.Sockets;

namespace Common.Net.Tcp
{
    public class TcpServer : IDisposable
    {
        public Guid Id { get; } = Guid.NewGuid();
        public List<TcpClient> Clients { get; } = new List<TcpClient>();
        public Socket Server { get; set; } = null;
        public bool IsRunning
        {
            get
            {
                return _isRunning;
            }
            set
            {
                _isRunning = value;
            }
        }
        /// <summary>
        /// Volatile because accept loops on other threads read it to decide whether a failed accept
        /// means shutdown.
        /// </summary>
        private volatile bool _isRunning;
        public EndPoint LocalEndPoint { get; set; } = new IPEndPoint(IPAddress.Any, 8002);
        /// <summary>
        /// Copied onto the listener and onto every accepted socket and its TcpClient.
        /// </summary>
        public int SendTimeout { get; set; } = -1;
        public int ReceiveTimeout { get; set; } = -1;
        /// <summary>
        /// Passed to Listen as the length of the queue of pending connections.
        /// </summary>
        public int Backlog { get; set; } = 1024;
        private int _acceptLoopState;

        public event StartedHandler? Started;
        public event StoppedHandler? Stopped;
        public event AcceptedHandler? Accepted;

        public delegate void StartedHandler(TcpServer server);
        public delegate void StoppedHandler(TcpServer server);
        public delegate void AcceptedHandler(TcpServer server, TcpClient client);

        internal void OnStarted(TcpServer server)
        {
            Started?.Invoke(server);
        }

        internal void OnStopped(TcpServer server)
        {
            Stopped?.Invoke(server);
        }

        internal void OnAccepted(TcpServer server, TcpClient client)
        {
            Accepted?.Invoke(server, client);
        }

        /// <summary>
        /// Returns at once while running. A listener left from an earlier run is closed and
        /// replaced. If Bind or Listen fails, the new socket is closed, IsRunning stays false and
        /// the exception propagates.
        /// </summary>
        public void Start()
        {
            if (IsRunning)
                return;

            Server?.SafeClose();
            Server = new Socket(LocalEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            Server.SendTimeout = SendTimeout;
            Server.ReceiveTimeout = ReceiveTimeout;

            try
            {
                Server.Bind(LocalEndPoint);
                Server.Listen(Backlog);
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
        /// Starting is synchronous, so the returned task is already complete.
        /// </summary>
        public Task StartAsync()
        {
            Start();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Starts listening, then accepts on a background thread so the call returns at once. If
        /// the thread cannot start, the loop flag is released before rethrowing.
        /// </summary>
        public void StartAndAccept()
        {
            Start();

            if (IsRunning && TryBeginAcceptLoop())
            {
                try
                {
                    var thread = new Thread(AcceptLoop)
                    {
                        IsBackground = true
                    };

                    thread.Start();
                }
                catch
                {
                    EndAcceptLoop();
                    throw;
                }
            }
        }

        /// <summary>
        /// The accept loop is not awaited; accept errors are handled inside it.
        /// </summary>
        public async Task StartAndAcceptAsync()
        {
            await StartAsync().ConfigureAwait(false);

            if (IsRunning && TryBeginAcceptLoop())
            {
                _ = AcceptLoopAsync();
            }
        }

        /// <summary>
        /// IsRunning goes false first so accept loops treat the coming failure as shutdown. Clients
        /// are disconnected next, then the listener is closed. Stopped is raised only if the server
        /// had been running, so repeated calls raise nothing.
        /// </summary>
        public void Stop()
        {
            var wasRunning = IsRunning;

            IsRunning = false;

            lock (Clients)
            {
                // Each Disconnect raises Disconnected, whose handler removes the client from
                // Clients on this same thread because the lock is re-entrant. Iterating a copy
                // keeps the list from changing under the loop. Clear then drops any clients that
                // raised no Disconnected.
                var clients = Clients.ToArray();
                foreach (var client in clients)
                {
                    client.Disconnect();
                }

                Clients.Clear();
            }

            Server?.SafeClose();

            if (wasRunning)
                OnStopped(this);
        }

        public Task StopAsync()
        {
            Stop();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs the accept loop on the caller's thread until Stop. It returns at once if a loop is
        /// already active, and the loop exits immediately if the server is not running.
        /// </summary>
        public void Accept()
        {
            if (!TryBeginAcceptLoop())
                return;

            AcceptLoop();
        }

        public Task AcceptAsync()
        {
            if (!TryBeginAcceptLoop())
                return Task.CompletedTask;

            return AcceptLoopAsync();
        }

        private void AcceptLoop()
        {
            try
            {
                while (IsRunning)
                {
                    Socket socket;
                    try
                    {
                        socket = Server.Accept();
                    }
                    catch
                    {
                        // While still running, a failed accept is skipped and accept is tried
                        // again; after Stop it ends the loop.
                        if (!IsRunning)
                            break;

                        continue;
                    }

                    var client = RegisterClient(socket);

                    // One background thread per client runs that client's blocking receive loop
                    // until it disconnects.
                    var thread = new Thread(client.Receive)
                    {
                        IsBackground = true
                    };

                    thread.Start();
                }
            }
            finally
            {
                EndAcceptLoop();
            }
        }

        private async Task AcceptLoopAsync()
        {
            try
            {
                while (IsRunning)
                {
                    Socket socket;
                    try
                    {
                        socket = await Server.AcceptAsync().ConfigureAwait(false);
                    }
                    catch
                    {
                        if (!IsRunning)
                            break;

                        continue;
                    }

                    var client = RegisterClient(socket);
                    // The client's receive loop is not awaited; it ends when that client
                    // disconnects.
                    _ = client.ReceiveAsync();
                }
            }
            finally
            {
                EndAcceptLoop();
            }
        }

        /// <summary>
        /// Server-side clients take the listener's timeouts and are given the already connected
        /// socket, so they never dial out; RemoteEndPoint records the peer.
        /// </summary>
        private TcpClient RegisterClient(Socket socket)
        {
            socket.SendTimeout = SendTimeout;
            socket.ReceiveTimeout = ReceiveTimeout;

            var client = new TcpClient
            {
                Client = socket,
                RemoteEndPoint = socket.RemoteEndPoint,
                SendTimeout = SendTimeout,
                ReceiveTimeout = ReceiveTimeout
            };

            // Removes the client from Clients when its connection ends, whichever side closes it.
            client.Disconnected += c =>
            {
                lock (Clients)
                {
                    Clients.Remove(c);
                }
            };

            lock (Clients)
            {
                Clients.Add(client);
            }

            // Accepted fires before the client's Connected and before its receive loop starts, so
            // a handler can subscribe to the client's events without missing any received data.
            // OnConnected also marks the client open, which lets a later Disconnect raise
            // Disconnected and run the removal above.
            OnAccepted(this, client);
            client.OnConnected(client);

            return client;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposing stops the server, which disconnects every client still tracked.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Stop();
            }
        }

        /// <summary>
        /// True only for the caller that flips the flag from 0 to 1; AcceptLoop and AcceptLoopAsync
        /// reset it in their finally blocks.
        /// </summary>
        private bool TryBeginAcceptLoop()
        {
            return Interlocked.CompareExchange(
                ref _acceptLoopState,
                1,
                0) == 0;
        }

        private void EndAcceptLoop()
        {
            Volatile.Write(ref _acceptLoopState, 0);
        }
    }
}
