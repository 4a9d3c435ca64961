/*
 * Wraps a SerialPort built from the configuration properties and offers open and close,
 * whole-array writes, fixed-length reads, write-then-read exchanges and a continuous read loop.
 * Each of these raises the Opened, Closed, Writed or Readed event. Write and read calls reopen the
 * port on demand and close it when their stream work fails, usually reporting the failure as false
 * or null. The read loop can run on the caller's thread, on a background thread or as a task, and
 * _readLoopState keeps more than one loop from running at a time. Configuration properties only
 * take effect when Open creates a new SerialPort.
 */
using Common.Net.Extensions;
using System.IO.Ports;

namespace Common.Net.Com;

/// <summary>
/// 表示串口客户端，用于管理连接、数据读写及事件通知。
/// </summary>
public class ComClient : IDisposable
{
    /// <summary>
    /// 串口对象（使用自动属性）。
    /// </summary>
    public SerialPort Client { get; set; } = null;

    /// <summary>
    /// Handlers run synchronously on whichever thread performs the operation, so Readed fires on
    /// the read-loop thread when a loop is running.
    /// </summary>
    public event OpenedHandler Opened;
    public event ClosedHandler Closed;
    public event WritedHandler Writed;
    public event ReadedHandler Readed;

    /// <summary>
    /// 客户端唯一标识符（使用自动属性）。
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>
    /// An exception thrown by a handler propagates into the calling operation. For example, a
    /// throwing Writed handler inside Write's try block makes Write close the port and return
    /// false.
    /// </summary>
    internal void OnOpened(ComClient client)
    {
        Opened?.Invoke(client);
    }
    internal void OnClosed(ComClient client)
    {
        Closed?.Invoke(client);
    }
    internal void OnWrited(ComClient client, byte[] data)
    {
        Writed?.Invoke(client, data);
    }
    internal void OnReaded(ComClient client, byte[] data)
    {
        Readed?.Invoke(client, data);
    }

    /// <summary>
    /// 串口是否打开。
    /// </summary>
    public bool IsOpen
    {
        get
        {
            // A null Client, or one that throws ObjectDisposedException, counts as closed, so
            // IsOpen can be polled after any close without extra guards.
            try
            {
                return Client?.IsOpen ?? false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// 串口名称（使用属性并提供默认值）。
    /// </summary>
    public string PortName { get; set; } = "COM1";

    /// <summary>
    /// 波特率（使用属性并提供默认值）。
    /// </summary>
    public int BaudRate { get; set; } = 9600;

    /// <summary>
    /// 奇偶校验方式（使用属性并提供默认值）。
    /// </summary>
    public Parity Parity { get; set; } = Parity.None;

    /// <summary>
    /// 数据位（使用属性并提供默认值）。
    /// </summary>
    public int DataBits { get; set; } = 8;

    /// <summary>
    /// 停止位（使用属性并提供默认值）。
    /// </summary>
    public StopBits StopBits { get; set; } = StopBits.One;

    /// <summary>
    /// 写超时时间（毫秒，使用属性并提供默认值）。
    /// </summary>
    public int WriteTimeout { get; set; } = -1;

    /// <summary>
    /// 读超时时间（毫秒，使用属性并提供默认值）。
    /// </summary>
    public int ReadTimeout { get; set; } = -1;

    /// <summary>
    /// Sizes every read-loop buffer and the WriteAndRead buffer. It is read when a loop or call
    /// starts, so a change does not affect a loop that is already running.
    /// </summary>
    private int _readBufferSize = 8192;
    /// <summary>
    /// 0 means no read loop is running and 1 means one is. It is changed only through
    /// TryBeginReadLoop and EndReadLoop.
    /// </summary>
    private int _readLoopState;

    /// <summary>
    /// Size of the buffer used by the internal read loop.
    /// </summary>
    public int ReadBufferSize
    {
        get => _readBufferSize;
        set
        {
            // A zero-length buffer would make every stream read return 0 bytes, so ReadAvailable
            // would always yield null and a read loop would spin without consuming data.
            if (value <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value), "ReadBufferSize must be positive.");
            }

            _readBufferSize = value;
        }
    }

    /// <summary>
    /// 使用当前设置打开串口。
    /// </summary>
    public void Open()
    {
        // When the port is already open, this is a no-op, so settings changed since then apply
        // only after Close and a new Open.
        if (IsOpen)
            return;

        // The previous SerialPort instance goes through SafeClose before it is replaced.
        Client?.SafeClose();
        // DTR and RTS are turned off. Timeouts of -1 equal SerialPort.InfiniteTimeout, so by
        // default reads block until data arrives.
        Client = new SerialPort(PortName, BaudRate, Parity, DataBits, StopBits)
        {
            ReadTimeout = ReadTimeout,
            WriteTimeout = WriteTimeout,
            DtrEnable = false,
            RtsEnable = false,
        };

        try
        {
            Client.Open();
        }
        catch
        {
            // The failed port is closed and the exception rethrown, so Open, unlike Write or Read,
            // reports failure by throwing.
            Client.SafeClose();
            throw;
        }

        // Opened is raised only when the port reports open after the call.
        if (IsOpen)
        {
            OnOpened(this);
        }
    }

    /// <summary>
    /// 异步打开串口客户端。
    /// 注意：SerialPort 的底层 API 为同步方法，无法实现真正的异步 IO。
    /// 此方法为了统一接口设计而提供，实际仍然是同步执行。
    /// </summary>
    /// <returns>异步操作</returns>
    public Task OpenAsync()
    {
        // Runs synchronously, and because the method is not async, an exception from Open is
        // thrown directly rather than stored in the returned task.
        Open();
        return Task.CompletedTask;
    }

    /// <summary>
    /// 打开串口并持续异步读取数据。
    /// 注意：SerialPort 的底层 API 为同步方法，无法实现真正的异步 IO。
    /// 此方法会打开串口连接并在后台线程持续读取数据。
    /// </summary>
    public void OpenAndRead()
    {
        Open();

        // When a loop is already running, the flag stays taken, so a repeated call only opens the
        // port and starts no second thread.
        if (IsOpen && TryBeginReadLoop())
        {
            try
            {
                // Being a background thread, it does not keep the process alive. If the thread
                // cannot be started, the flag is released so a later call can try again.
                new Thread(ReadLoop) { IsBackground = true }.Start();
            }
            catch
            {
                EndReadLoop();
                throw;
            }
        }
    }

    /// <summary>
    /// 异步打开串口并持续读取数据。内部使用后台线程池操作，适用于异步上下文。
    /// 注意：SerialPort 的底层 API 为同步方法，无法实现真正的异步 IO。
    /// </summary>
    /// <returns>异步操作</returns>
    public async Task OpenAndReadAsync()
    {
        await OpenAsync().ConfigureAwait(false);

        if (IsOpen && TryBeginReadLoop())
        {
            // ReadLoopAsync runs synchronously until its first pending read and then returns here.
            // Its task is discarded, so nothing observes when the loop ends.
            ReadLoopAsync();
        }
    }

    /// <summary>
    /// 关闭串口连接。
    /// </summary>
    public void Close()
    {
        // The state is captured before closing so that Closed fires only on a transition from open
        // to closed. Closing an already closed client raises nothing.
        var wasOpen = IsOpen;
        Client?.SafeClose();

        if (wasOpen)
        {
            OnClosed(this);
        }
    }

    /// <summary>
    /// 异步关闭串口客户端连接。
    /// 注意：SerialPort 的底层 API 为同步方法，无法实现真正的异步 IO。
    /// 此方法为了统一接口设计而提供，实际仍然是同步执行。
    /// </summary>
    /// <returns>异步操作</returns>
    public Task CloseAsync()
    {
        Close();
        return Task.CompletedTask;
    }

    /// <summary>
    /// 发送数据到已连接的端点。
    /// </summary>
    /// <param name="data">要发送的字节数组。</param>
    /// <returns>是否发送成功</returns>
    public bool Write(byte[] data)
    {
        if (!IsOpen)
        {
            // Open can throw here, and that exception escapes Write because it sits outside the
            // try.
            Open();
        }

        if (!IsOpen)
            return false;

        try
        {
            // A null data array throws inside the try, so it closes the port and returns false.
            Client.BaseStream.Write(data, 0, data.Length);
            OnWrited(this, data);
            return true;
        }
        catch
        {
            // Any failure closes the port, including an exception from a Writed handler, so the
            // next Write reopens it.
            Close();
            return false;
        }
    }

    /// <summary>
    /// 异步发送数据到已连接的端点。
    /// </summary>
    /// <param name="data">发送的数据内容</param>
    /// <returns>是否发送成功</returns>
    public async Task<bool> WriteAsync(byte[] data)
    {
        if (!IsOpen)
        {
            await OpenAsync().ConfigureAwait(false);
        }

        if (!IsOpen)
            return false;

        try
        {
            await Client.BaseStream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
            OnWrited(this, data);
            return true;
        }
        catch
        {
            await CloseAsync().ConfigureAwait(false);
            return false;
        }
    }

    /// <summary>
    /// 持续从已连接的端点读取数据。
    /// </summary>
    public void Read()
    {
        // Blocks the caller until the loop ends. When another loop is already running, it returns
        // at once.
        if (!TryBeginReadLoop())
        {
            return;
        }

        ReadLoop();
    }

    /// <summary>
    /// 异步持续从已连接的端点读取数据。
    /// 此方法会持续读取数据直到连接关闭，适用于需要长时间监听数据的场景。
    /// </summary>
    public Task ReadAsync()
    {
        // When a loop is already running, this returns a completed task, so awaiting it does not
        // wait for the other loop.
        if (!TryBeginReadLoop())
        {
            return Task.CompletedTask;
        }

        return ReadLoopAsync();
    }

    /// <summary>
    /// Each pass blocks in ReadAvailable for one burst of data. With a finite ReadTimeout, a
    /// TimeoutException just retries. Any other error, including one from a Readed handler, closes
    /// the port and ends the loop. The finally block releases the flag on every exit path.
    /// </summary>
    private void ReadLoop()
    {
        try
        {
            if (!IsOpen)
            {
                return;
            }

            // The buffer is reused on every pass, and ReadAvailable copies data out of it, so each
            // Readed call gets a fresh array.
            var readBuffer = new byte[ReadBufferSize];

            while (IsOpen)
            {
                try
                {
                    var data = ReadAvailable(readBuffer);
                    // Null means the stream returned 0 bytes, and the loop checks IsOpen again
                    // before reading.
                    if (data == null)
                    {
                        continue;
                    }

                    OnReaded(this, data);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch
                {
                    Close();
                    return;
                }
            }
        }
        finally
        {
            EndReadLoop();
        }
    }

    /// <summary>
    /// Does the same as ReadLoop, but awaits its reads, so no thread is held while waiting.
    /// </summary>
    private async Task ReadLoopAsync()
    {
        try
        {
            if (!IsOpen)
            {
                return;
            }

            var readBuffer = new byte[ReadBufferSize];

            while (IsOpen)
            {
                try
                {
                    var data = await ReadAvailableAsync(readBuffer).ConfigureAwait(false);
                    if (data == null)
                    {
                        continue;
                    }

                    OnReaded(this, data);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch
                {
                    Close();
                    break;
                }
            }
        }
        finally
        {
            EndReadLoop();
        }
    }

    /// <summary>
    /// 读取指定大小的数据。
    /// </summary>
    public byte[] Read(int length)
    {
        // Length is checked before any attempt to open. A length of 0 returns an empty array
        // without opening the port or raising Readed.
        if (length < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(length), "length must be non-negative.");
        }

        if (length == 0)
        {
            return [];
        }

        if (!IsOpen)
        {
            Open();
        }

        if (!IsOpen)
        {
            return null;
        }

        var buffer = new byte[length];
        try
        {
            var totalRead = 0;
            // Keeps reading until length bytes arrive, the stream returns 0 or the port closes.
            // For example, with length 10, reads of 4 and then 6 give totalRead 10. The two
            // Math.Min operands are always equal because buffer.Length equals length.
            while (totalRead < length && IsOpen)
            {
                var bytesRead = Client.BaseStream.Read(buffer, totalRead, Math.Min(buffer.Length - totalRead, length - totalRead));
                if (bytesRead <= 0)
                {
                    break;
                }

                totalRead += bytesRead;
            }

            // An empty array, not null, means the port was open but nothing was read, and Readed
            // is not raised.
            if (totalRead == 0)
            {
                return [];
            }

            // For example, with length 10 and a stream that stops after 7 bytes, a new 7-byte
            // array is returned.
            var data = totalRead == buffer.Length ? buffer : buffer.AsSpan(0, totalRead).ToArray();
            OnReaded(this, data);
            return data;
        }
        catch
        {
            // A TimeoutException also lands here and closes the port, unlike the read loops, which
            // retry.
            Close();
            return null;
        }
    }

    /// <summary>
    /// 异步读取指定大小的数据。
    /// </summary>
    /// <param name="length">要读取的字节数。</param>
    /// <returns>实际读取的字节数组；如果读取失败或连接关闭，则返回null。</returns>
    public async Task<byte[]> ReadAsync(int length)
    {
        if (length < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(length), "length must be non-negative.");
        }

        if (length == 0)
        {
            return [];
        }

        if (!IsOpen)
        {
            await OpenAsync().ConfigureAwait(false);
        }

        if (!IsOpen)
        {
            return null;
        }

        var buffer = new byte[length];
        try
        {
            var totalRead = 0;
            while (totalRead < length && IsOpen)
            {
                var bytesRead = await Client.BaseStream.ReadAsync(buffer, totalRead, Math.Min(buffer.Length - totalRead, length - totalRead)).ConfigureAwait(false);

                if (bytesRead <= 0)
                {
                    break;
                }

                totalRead += bytesRead;
            }

            if (totalRead == 0)
            {
                return [];
            }

            var data = totalRead == buffer.Length ? buffer : buffer.AsSpan(0, totalRead).ToArray();
            OnReaded(this, data);
            return data;
        }
        catch
        {
            // As in Read(int), any failure, a timeout included, closes the port and yields null.
            await CloseAsync().ConfigureAwait(false);
            return null;
        }
    }

    /// <summary>
    /// 发送数据并等待响应。如果发送成功但未收到响应，则返回空数组。
    /// </summary>
    /// <param name="data">要发送的数据。</param>
    /// <returns>接收的响应数据，如果发送失败则返回null。</returns>
    public byte[] WriteAndRead(byte[] data)
    {
        // Write may open the port first, and an exception from that open escapes this method.
        if (!Write(data))
        {
            return null;
        }

        try
        {
            var readBuffer = new byte[ReadBufferSize];
            // Reads one burst: it blocks for the first chunk and then collects only what the
            // driver already holds. A reply that arrives after a gap may come back partial, and
            // its rest is left for the next read.
            var res = ReadAvailable(readBuffer);
            if (res == null)
            {
                // An empty array means the write succeeded but the stream returned 0 bytes.
                return [];
            }

            OnReaded(this, res);
            return res;
        }
        catch
        {
            // Unlike Write and Read(int), a failure here is rethrown after the port is closed.
            Close();
            throw;
        }
    }

    /// <summary>
    /// 异步发送数据并等待响应
    /// </summary>
    /// <param name="data">要发送的数据</param>
    /// <returns>接收到的响应数据，如果发送失败则返回null</returns>
    public async Task<byte[]> WriteAndReadAsync(byte[] data)
    {
        if (!await WriteAsync(data).ConfigureAwait(false))
        {
            return null;
        }

        try
        {
            var readBuffer = new byte[ReadBufferSize];
            var res = await ReadAvailableAsync(readBuffer).ConfigureAwait(false);
            if (res == null)
            {
                return [];
            }

            OnReaded(this, res);
            return res;
        }
        catch
        {
            await CloseAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Blocks on the first read and then drains BytesToRead into a MemoryStream. For example, with
    /// an 8192-byte buffer, a first read of 100 bytes with BytesToRead at 0 gives a 100-byte copy.
    /// A first read of 8192 bytes with 500 pending sizes the stream at 8692 and returns 8692 bytes.
    /// </summary>
    private byte[] ReadAvailable(byte[] buffer)
    {
        var bytesRead = Client.BaseStream.Read(buffer, 0, buffer.Length);
        if (bytesRead <= 0)
        {
            return null;
        }

        if (Client.BytesToRead == 0)
        {
            return CopyRead(buffer, bytesRead);
        }

        using MemoryStream memoryStream = new(bytesRead + Client.BytesToRead);
        memoryStream.Write(buffer, 0, bytesRead);

        while (Client.BytesToRead > 0)
        {
            bytesRead = Client.BaseStream.Read(buffer, 0, buffer.Length);
            if (bytesRead <= 0)
            {
                break;
            }

            memoryStream.Write(buffer, 0, bytesRead);
        }

        return memoryStream.Length == 0 ? null : memoryStream.ToArray();
    }

    /// <summary>
    /// Does the same as ReadAvailable, but awaits each stream read.
    /// </summary>
    private async Task<byte[]> ReadAvailableAsync(byte[] buffer)
    {
        var bytesRead = await Client.BaseStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
        if (bytesRead <= 0)
        {
            return null;
        }

        if (Client.BytesToRead == 0)
        {
            return CopyRead(buffer, bytesRead);
        }

        using MemoryStream memoryStream = new(bytesRead + Client.BytesToRead);
        await memoryStream.WriteAsync(buffer.AsMemory(0, bytesRead)).ConfigureAwait(false);

        while (Client.BytesToRead > 0)
        {
            bytesRead = await Client.BaseStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
            if (bytesRead <= 0)
            {
                break;
            }

            await memoryStream.WriteAsync(buffer.AsMemory(0, bytesRead)).ConfigureAwait(false);
        }

        return memoryStream.Length == 0 ? null : memoryStream.ToArray();
    }

    /// <summary>
    /// Copies the bytes so that the returned array is not overwritten when the shared buffer is
    /// reused.
    /// </summary>
    private static byte[] CopyRead(byte[] buffer, int bytesRead)
    {
        var readOut = new byte[bytesRead];
        Buffer.BlockCopy(buffer, 0, readOut, 0, bytesRead);
        return readOut;
    }

    /// <summary>
    /// 释放资源。
    /// </summary>
    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// 释放资源。
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        // Disposing only closes the port, raising Closed if it was open, and nothing marks the
        // client as disposed, so Open can still be called afterwards.
        if (disposing)
        {
            Close();
        }
    }

    /// <summary>
    /// Atomically moves the state from 0 to 1, and only the caller that wins starts a loop.
    /// </summary>
    private bool TryBeginReadLoop() => Interlocked.CompareExchange(ref _readLoopState, 1, 0) == 0;

    /// <summary>
    /// The volatile write lets a later TryBeginReadLoop on another thread see the released flag.
    /// </summary>
    private void EndReadLoop() => Volatile.Write(ref _readLoopState, 0);

    /// <summary>
    /// 打开事件的委托定义。
    /// </summary>
    public delegate void OpenedHandler(ComClient client);

    /// <summary>
    /// 关闭事件的委托定义。
    /// </summary>
    public delegate void ClosedHandler(ComClient client);

    /// <summary>
    /// 发送事件的委托定义。
    /// </summary>
    public delegate void WritedHandler(ComClient client, byte[] data);

    /// <summary>
    /// 接收事件的委托定义。
    /// </summary>
    public delegate void ReadedHandler(ComClient client, byte[] data);
}
