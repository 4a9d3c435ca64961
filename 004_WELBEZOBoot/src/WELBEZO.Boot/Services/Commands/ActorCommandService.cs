/*
 * Runs submitted delegates one at a time on background consumers. Commands without a key go
 * through one bounded global channel in arrival order. Commands with a key go to a bounded mailbox
 * for that key, whose single worker runs them in order, so different keys can run concurrently.
 * Each call wraps its delegate in an envelope that carries a linked cancellation source and a
 * completion source, which the caller awaits. Idle and failed mailboxes are unregistered, so a
 * later write creates a fresh one. Disposal cancels everything, completes all channels, waits a
 * bounded time for the workers and cancels whatever is still queued.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace WELBEZO.Boot.Services.Commands;

/// <summary>
/// 命令调度服务。
/// 全局队列按提交顺序执行无键命令，每个单邮箱通道只被一个线程安全消费。
/// 释放时拒绝新命令，并停止等待已承接命令的执行完成。
/// </summary>
internal sealed class ActorCommandService : IAsyncDisposable {
    #region 属性
    
    /// <summary> 当前执行上下文持有的命令信封 </summary>
    private static readonly AsyncLocal<CommandEnvelope?> Executing = new();
    /// <summary> 单个命令邮箱默认空闲回收时间。 </summary>
    private readonly TimeSpan _mailboxIdleTimeout;
    /// <summary> 后台消费线程异常后的退避时间，防止空转循环刷日志 </summary>
    private const int ConsumerRecoverDelayMilliseconds = 10;
    private readonly ILogger _logger;
    private readonly Channel<CommandEnvelope> _globalChannel;
    /// <summary>
    /// Holds one live mailbox per key, compared ordinally. Creation and the disposal snapshot take
    /// a lock on this dictionary. Removal always targets the exact key-and-mailbox pair, so a newer
    /// mailbox under the same key survives.
    /// </summary>
    private readonly ConcurrentDictionary<string, ActorMailbox> _actorMailboxByKey;
    /// <summary>
    /// Cancelled by DisposeAsync; every command token is linked to it, and both consumer loops stop
    /// on it.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeTokenSource;
    private readonly Task _globalWorker;
    /// <summary>
    /// Clamped to 1000–60000 ms; bounds the single wait for workers during disposal.
    /// </summary>
    private readonly int _stopTimeoutMilliseconds;
    /// <summary>
    /// Set to 1 only by DisposeAsync; read with Volatile so submissions, writers and consumers see
    /// the switch.
    /// </summary>
    private int _isDisposed;

    /// <summary>
    /// True while the current async flow runs a callback of this service whose completion is not
    /// yet set; the AsyncLocal envelope is set by ExecuteEnvelopeAsync. A fire-and-forget flow
    /// started from a callback stops counting once that callback has finished.
    /// </summary>
    internal bool IsExecuting => Executing.Value is { } envelope && envelope.Owner == this && !envelope.Completion.Task.IsCompleted;

    /// <summary> 全局队列容量 </summary>
    internal int GlobalQueueCapacity { get; }

    /// <summary> 单邮箱通道容量 </summary>
    internal int ActorMailboxCapacity { get; }

    #endregion

    /// <summary>
    /// Normalizes limits: for example, capacities of 100 and 10 become 256 and 64, and stop
    /// timeouts of 500 or 90000 ms become 1000 or 60000. A zero or negative idle timeout throws,
    /// and the global consumer is already running when the constructor returns.
    /// </summary>
    internal ActorCommandService(
        ILogger logger,
        int globalQueueCapacity,
        int actorMailboxCapacity,
        int stopTimeoutMilliseconds = 5000,
        TimeSpan? mailboxIdleTimeout = null) {
        _mailboxIdleTimeout = mailboxIdleTimeout ?? TimeSpan.FromMinutes(5);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(_mailboxIdleTimeout, TimeSpan.Zero);
        _logger = logger;
        _actorMailboxByKey = new ConcurrentDictionary<string, ActorMailbox>(StringComparer.Ordinal);
        _lifetimeTokenSource = new CancellationTokenSource();
        GlobalQueueCapacity = Math.Max(256, globalQueueCapacity);
        ActorMailboxCapacity = Math.Max(64, actorMailboxCapacity);
        _stopTimeoutMilliseconds = Math.Clamp(
            stopTimeoutMilliseconds,
            1000,
            60000);
        // Wait mode makes writers await free space, cancellable by their token, instead of
        // dropping commands; the single reader matches the one global consumer.
        _globalChannel = Channel.CreateBounded<CommandEnvelope>(new BoundedChannelOptions(GlobalQueueCapacity) {
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false,
            FullMode = BoundedChannelFullMode.Wait,
        });
        // 全局队列线程是常驻后台线程。
        // 启动它时先隔离当前来源线程的执行上下文，避免来源线程的上下文流入后台线程。
        using var flow = ExecutionContext.IsFlowSuppressed() ? (AsyncFlowControl?)null : ExecutionContext.SuppressFlow();
        // Runs ConsumeAsync for the service's whole lifetime; the suppressed flow is restored when
        // the constructor's scope ends.
        _globalWorker = Task.Run(() => ConsumeAsync(_globalChannel.Reader, _lifetimeTokenSource.Token), _lifetimeTokenSource.Token);
    }

    /// <summary>
    /// Runs a synchronous action on the consumer; the command token is ignored and the result is
    /// null.
    /// </summary>
    internal Task ExecuteAsync(
        string commandName,
        Action action,
        string? actorKey = null,
        CancellationToken cancellationToken = default) {
        return ExecuteAsync(
            commandName,
            _ => {
                action();
                return Task.CompletedTask;
            },
            actorKey,
            cancellationToken);
    }

    /// <summary>
    /// Awaits an asynchronous action that receives the command token, and completes with a null
    /// result.
    /// </summary>
    internal Task ExecuteAsync(
        string commandName,
        Func<CancellationToken, Task> action,
        string? actorKey = null,
        CancellationToken cancellationToken = default) {
        return ExecuteCoreAsync<object?>(
            commandName,
            async token => {
                await action(token).ConfigureAwait(false);
                return null;
            },
            actorKey,
            cancellationToken);
    }

    /// <summary>
    /// Runs the function synchronously on the consumer and returns its value.
    /// </summary>
    internal Task<T> ExecuteAsync<T>(
        string commandName,
        Func<T> action,
        string? actorKey = null,
        CancellationToken cancellationToken = default) {
        return ExecuteCoreAsync(
            commandName,
            _ => Task.FromResult(action()),
            actorKey,
            cancellationToken);
    }

    /// <summary>
    /// With completeAfterStart, caller cancellation only withdraws the command while it is still
    /// queued; once the command has started, the caller waits for it to finish instead of returning
    /// early.
    /// </summary>
    internal Task<T> ExecuteAsync<T>(
        string commandName,
        Func<CancellationToken, Task<T>> action,
        string? actorKey = null,
        CancellationToken cancellationToken = default,
        bool completeAfterStart = false) {
        return ExecuteCoreAsync(commandName, action, actorKey, cancellationToken, completeAfterStart);
    }

    /// <summary>
    /// Builds an envelope and writes it to the global channel when actorKey is null or whitespace,
    /// or to that key's mailbox otherwise, then awaits the completion set by the consumer.
    /// Submitting from inside a callback throws, because on a shared single-consumer queue such a
    /// command would sit behind the very callback awaiting it.
    /// </summary>
    private async Task<T> ExecuteCoreAsync<T>(
        string commandName,
        Func<CancellationToken, Task<T>> action,
        string? actorKey,
        CancellationToken cancellationToken,
        bool completeAfterStart = false) {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _isDisposed) == 1, this);
        if (IsExecuting) throw new InvalidOperationException("命令回调内不能嵌套提交命令；请在当前命令完成后调用，新增后续任务可使用 TaskInstanceAdd。");

        // 建立当前命令的唯一生命周期信号，由命令信封负责释放。
        var commandTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _lifetimeTokenSource.Token);
        var commandCancellationToken = commandTokenSource.Token;
        // Asynchronous continuations keep the caller's code from running inline on the consumer
        // thread when the result is set.
        var completion = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var command = new CommandEnvelope(
            this,
            commandName,
            async token => await action(token).ConfigureAwait(false),
            completion,
            commandTokenSource);

        // Marks whether a consumer now owns the envelope; before that point, only the catch block
        // can dispose it.
        bool queued = false;
        try {
            if (string.IsNullOrWhiteSpace(actorKey)) {
                await _globalChannel.Writer.WriteAsync(command, commandCancellationToken)
                    .ConfigureAwait(false);
            }
            else {
                await WriteActorEnvelopeAsync(actorKey, command, commandCancellationToken)
                    .ConfigureAwait(false);
            }
            queued = true;

            // 异步执行完成后有两种情况：
            // 1) 队列写入被调用方取消，等待同一 Token 的快速失败
            // 2) 业务任务在毫秒级完成，完成态先于等待注册执行，等待者会立即接收结果；取消只影响命令仍排队时的准入
            // 调用链传播方向调用方 → 命令调度服务 → 消费线程 → 业务回调，回调中抛出异常会由对应等待者接收
            using var registration = completeAfterStart
                ? commandCancellationToken.Register(() => command.TryCancelQueued(commandCancellationToken))
                : default;
            // Without completeAfterStart, WaitAsync lets the caller stop waiting as soon as its
            // token is cancelled. With it, the registration above cancels only a still-queued
            // command, and otherwise the await lasts until the consumer finishes.
            var result = completeAfterStart
                ? await completion.Task.ConfigureAwait(false)
                : await completion.Task.WaitAsync(commandCancellationToken).ConfigureAwait(false);
            // A null result becomes default(T), for example 0 for int; the non-generic overloads
            // always produce null.
            return result is null ? default! : (T)result;
        }
        catch {
            // After a cancelled wait, a still-queued command is withdrawn. If it is already
            // running, TryCancelQueued does nothing and ExecuteEnvelopeAsync disposes the envelope
            // when done; the running command's linked token is already cancelled.
            if (queued && commandCancellationToken.IsCancellationRequested && !completion.Task.IsCompleted) {
                command.TryCancelQueued(commandCancellationToken);
            }
            else if (!queued || completion.Task.IsCompleted) {
                command.Dispose();
            }

            throw;
        }
    }

    /// <summary>
    /// Retries until the command lands in the mailbox currently registered for the key, creating
    /// one when none exists. A mailbox that retired or was replaced while this writer waited for
    /// its gate is skipped, and the key is looked up again.
    /// </summary>
    private async Task WriteActorEnvelopeAsync(
        string actorKey,
        CommandEnvelope command,
        CancellationToken cancellationToken) {
        while (true) {
            cancellationToken.ThrowIfCancellationRequested();
            ActorMailbox mailbox;
            // Looking up and creating under one lock keeps a key from getting two mailboxes and
            // two workers. Because the disposal flag is checked inside this lock, DisposeAsync's
            // snapshot, taken under the same lock after setting the flag, includes any mailbox
            // created here.
            lock (_actorMailboxByKey) {
                ObjectDisposedException.ThrowIf(Volatile.Read(ref _isDisposed) == 1, this);
                if (!_actorMailboxByKey.TryGetValue(actorKey, out var current)) {
                    current = CreateMailbox(actorKey);
                    _actorMailboxByKey[actorKey] = current;
                }

                mailbox = current;
            }

            try {
                // The writer holds the gate while writing, even while waiting for room in a full
                // channel, which stops TryRetireMailbox from retiring the mailbox underneath it.
                await mailbox.WriterGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                try {
                    if (mailbox.IsRetired || !_actorMailboxByKey.TryGetValue(actorKey, out var currentMailbox)
                        || !ReferenceEquals(currentMailbox, mailbox)) continue;
                    await mailbox.Channel.Writer.WriteAsync(command, cancellationToken).ConfigureAwait(false);
                    break;
                }
                finally {
                    mailbox.WriterGate.Release();
                }
            }
            catch (ChannelClosedException) {
                // A channel completed after a failure or by disposal drops that exact mailbox and
                // loops; after disposal, the next pass throws ObjectDisposedException.
                _actorMailboxByKey.TryRemove(new KeyValuePair<string, ActorMailbox>(actorKey, mailbox));
            }
        }
    }

    /// <summary>
    /// Only the first call does anything. Cancelling the lifetime token and completing every writer
    /// lets the workers finish. After one bounded wait, anything still queued is cancelled. Gates
    /// and the token source are disposed only once their workers and the cancel callbacks have
    /// ended.
    /// </summary>
    public async ValueTask DisposeAsync() {
        if (Interlocked.Exchange(ref _isDisposed, 1) == 1) return;

        // CancelAsync returns a task for the registered callbacks, which is awaited together with
        // the workers.
        var cancellation = _lifetimeTokenSource.CancelAsync();
        _globalChannel.Writer.TryComplete();

        ActorMailbox[] mailboxes;
        lock (_actorMailboxByKey) {
            mailboxes = _actorMailboxByKey.Values.ToArray();
        }

        foreach (var mailbox in mailboxes) {
            mailbox.Channel.Writer.TryComplete();
        }

        var workers = Task.WhenAll(
            mailboxes.Select(mailbox => mailbox.Worker)
                .Prepend(_globalWorker)
                .Append(cancellation));
        await WaitWorkerAsync(workers, "队列及取消回调").ConfigureAwait(false);

        CancelPending(_globalChannel.Reader);
        foreach (var mailbox in mailboxes) {
            CancelPending(mailbox.Channel.Reader);
            DisposeWhenCompleted(mailbox.Worker, mailbox);
        }

        _actorMailboxByKey.Clear();
        DisposeWhenCompleted(cancellation, _lifetimeTokenSource);
    }

    /// <summary>
    /// Waits at most the stop timeout. A timeout is logged and the still-running task gets a fault
    /// observer. Cancellation counts as a normal stop, and any other error is logged rather than
    /// thrown out of DisposeAsync.
    /// </summary>
    private async Task WaitWorkerAsync(Task worker, string name) {
        try {
            await worker.WaitAsync(TimeSpan.FromMilliseconds(_stopTimeoutMilliseconds))
                .ConfigureAwait(false);
        }
        catch (TimeoutException) {
            _logger.LogWarning(
                "命令服务后台线程停止等待超时：线程[{Name}] 阈值[{Timeout}ms]，已继续释放调度核心。",
                name,
                _stopTimeoutMilliseconds);
            ObserveWorkerFault(worker);
        }
        catch (OperationCanceledException) {
        }
        catch (Exception error) {
            _logger.LogError(error, "命令服务后台线程停止异常：线程[{Name}]。", name);
        }
    }

    private static void ObserveWorkerFault(Task worker) {
        // Reading Exception marks a later fault as observed, so it is not raised through
        // TaskScheduler.UnobservedTaskException.
        worker.ContinueWith(
            task => _ = task.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Disposes at once if the task is done; otherwise disposes in a continuation that runs however
    /// the task ends.
    /// </summary>
    private static void DisposeWhenCompleted(Task task, IDisposable resource) {
        if (task.IsCompleted) {
            resource.Dispose();
            return;
        }

        _ = task.ContinueWith(
            (_, state) => ((IDisposable)state!).Dispose(),
            resource,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Completes each taken envelope as cancelled with its own token and disposes it;
    /// TrySetCanceled leaves an already-completed envelope unchanged.
    /// </summary>
    private static void CancelPending(ChannelReader<CommandEnvelope> reader) {
        // 只读取已经承接但尚未消费的命令。
        while (reader.TryRead(out var envelope)) {
            // 先复制取消信号，Dispose 会释放 CommandEnvelope 中保存的子 Token。
            var cancellationToken = envelope.CancellationToken;
            envelope.Completion.TrySetCanceled(cancellationToken);
            envelope.Dispose();
        }
    }

    /// <summary>
    /// Called under the dictionary lock. Builds a bounded single-reader channel and starts its
    /// worker with the lifetime token, with the caller's execution context suppressed just as in
    /// the constructor.
    /// </summary>
    private ActorMailbox CreateMailbox(string actorKey) {
        var channel = Channel.CreateBounded<CommandEnvelope>(new BoundedChannelOptions(ActorMailboxCapacity) {
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false,
            FullMode = BoundedChannelFullMode.Wait,
        });
        var mailbox = new ActorMailbox(channel, actorKey);
        var token = _lifetimeTokenSource.Token;
        using var flow = ExecutionContext.IsFlowSuppressed() ? (AsyncFlowControl?)null : ExecutionContext.SuppressFlow();
        // Worker stays Task.CompletedTask until this assignment; DisposeAsync waits on this task.
        mailbox.Worker = Task.Run(() => ConsumeMailboxAsync(mailbox, token), token);
        return mailbox;
    }

    /// <summary>
    /// Drains every available envelope before awaiting again and runs them one by one, so global
    /// commands finish in queue order. The loop ends when the channel is completed and empty, so
    /// that WaitToReadAsync returns false, or when the token is cancelled. Any other error is
    /// logged unless disposing, and the loop restarts after a 10 ms pause.
    /// </summary>
    private async Task ConsumeAsync(ChannelReader<CommandEnvelope> reader, CancellationToken cancellationToken) {
        while (!cancellationToken.IsCancellationRequested) {
            try {
                while (await reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false)) {
                    while (reader.TryRead(out var queuedEnvelope)) {
                        await ExecuteEnvelopeAsync(queuedEnvelope, null).ConfigureAwait(false);
                    }
                }

                break;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                break;
            }
            catch (ChannelClosedException) {
                break;
            }
            catch (Exception error) {
                if (Volatile.Read(ref _isDisposed) == 0) {
                    _logger.LogError(error, "命令服务全局队列消费异常，已退避重试。");
                }
                await DelayConsumerRecoverAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Swallows cancellation, so the outer loop's token check ends the consumer rather than an
    /// exception.
    /// </summary>
    private static async Task DelayConsumerRecoverAsync(CancellationToken cancellationToken) {
        try {
            await Task.Delay(ConsumerRecoverDelayMilliseconds, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) {
        }
    }

    /// <summary>
    /// Waits for messages for at most the idle timeout at a time. A timeout attempts retirement and
    /// then keeps waiting; once retirement completes the empty channel, the pending wait returns
    /// false and the worker ends.
    /// </summary>
    private async Task ConsumeMailboxAsync(ActorMailbox mailbox, CancellationToken cancellationToken) {
        try {
            var reader = mailbox.Channel.Reader;
            Task<bool>? pendingRead = null;
            while (true) {
                bool canRead;
                try {
                    // A timed-out wait keeps running, so it is reused rather than started again,
                    // and only one wait is outstanding at a time.
                    pendingRead ??= reader.WaitToReadAsync(cancellationToken).AsTask();
                    canRead = await pendingRead.WaitAsync(_mailboxIdleTimeout, cancellationToken).ConfigureAwait(false);
                    pendingRead = null;
                }
                catch (TimeoutException) {
                    // 只在等待窗口内没有新消息时才退休。
                    TryRetireMailbox(mailbox);
                    continue;
                }

                if (!canRead) break;
                while (reader.TryRead(out var envelope)) {
                    await ExecuteEnvelopeAsync(envelope, mailbox.ActorKey).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
        }
        catch (ChannelClosedException) {
        }
        catch (Exception error) {
            // Any error other than cancellation or a closed channel takes the mailbox offline.
            RetireFaultedMailbox(mailbox, error);
        }
    }

    /// <summary>
    /// Retires the mailbox without taking its gate and unregisters only this exact instance. It
    /// completes the writer with the error, so waiting writers get ChannelClosedException and move
    /// to a fresh mailbox, then cancels the commands still inside. Logging is skipped during
    /// disposal.
    /// </summary>
    private void RetireFaultedMailbox(ActorMailbox mailbox, Exception exception) {
        mailbox.Retire();
        _actorMailboxByKey.TryRemove(new KeyValuePair<string, ActorMailbox>(mailbox.ActorKey, mailbox));
        mailbox.Channel.Writer.TryComplete(exception);
        CancelPending(mailbox.Channel.Reader);

        if (Volatile.Read(ref _isDisposed) == 0) {
            _logger.LogError(exception, "命令服务邮箱消费异常，已下线并取消剩余命令：邮箱[{ActorKey}]。", mailbox.ActorKey);
        }
    }

    /// <summary>
    /// Wait(0) never blocks: if a writer holds the gate, retirement is skipped until the next
    /// timeout. Under the gate, only a mailbox that is still registered, not yet retired and empty
    /// is retired. It is marked retired before it is unregistered, so writers already queued on the
    /// gate see IsRetired and look up a new mailbox.
    /// </summary>
    private void TryRetireMailbox(ActorMailbox mailbox) {
        if (!mailbox.WriterGate.Wait(0)) return;
        try {
            if (mailbox.IsRetired || mailbox.Channel.Reader.TryPeek(out _)
                || !_actorMailboxByKey.TryGetValue(mailbox.ActorKey, out var current)
                || !ReferenceEquals(current, mailbox)) return;
            mailbox.Retire();
            if (_actorMailboxByKey.TryRemove(new KeyValuePair<string, ActorMailbox>(mailbox.ActorKey, mailbox))) {
                mailbox.Channel.Writer.TryComplete();
            }
        }
        finally {
            mailbox.WriterGate.Release();
        }
    }

    /// <summary>
    /// Only the consumer that moves the envelope from queued to running actually runs it. An
    /// envelope withdrawn by its caller, one seen during disposal, or one whose token is already
    /// cancelled is completed as cancelled instead.
    /// </summary>
    private async Task ExecuteEnvelopeAsync(CommandEnvelope envelope, string? actorKey) {
        if (!envelope.TryBeginExecute() || Volatile.Read(ref _isDisposed) == 1
            || envelope.CancellationToken.IsCancellationRequested) {
            envelope.Completion.TrySetCanceled(envelope.CancellationToken);
            envelope.Dispose();
            return;
        }
        var previous = Executing.Value;
        // Marks this envelope as executing for the callback's async flow, which IsExecuting reads
        // to reject nested submissions; the previous value is restored afterwards.
        Executing.Value = envelope;
        try {
            var result = await envelope.ActionAsync(envelope.CancellationToken).ConfigureAwait(false);
            envelope.Completion.TrySetResult(result);
        }
        catch (OperationCanceledException) when (envelope.CancellationToken.IsCancellationRequested) {
            // Reached only when the command's own token fired; an OperationCanceledException from
            // another token falls to the next catch and is logged and faulted.
            envelope.Completion.TrySetCanceled(envelope.CancellationToken);
        }
        catch (Exception error) {
            if (!string.IsNullOrWhiteSpace(actorKey)) {
                _logger.LogError(error, "命令执行异常：命令[{CommandName}]，邮箱[{ActorKey}]。", envelope.CommandName, actorKey);
            }
            else {
                _logger.LogError(error, "命令执行异常：命令[{CommandName}]。", envelope.CommandName);
            }

            envelope.Completion.TrySetException(error);
        }
        finally {
            Executing.Value = previous;
            // Releases the linked token source whatever the outcome.
            envelope.Dispose();
        }
    }

    /// <summary>
    /// Carries one command from submission to completion. Its state moves once, by
    /// compare-and-exchange, from queued to either running or cancelled, so a withdrawal and a
    /// consumer start cannot both win; whichever wins completes the envelope.
    /// </summary>
    private sealed class CommandEnvelope : IDisposable {
        internal ActorCommandService Owner { get; }

        internal string CommandName { get; }

        internal Func<CancellationToken, Task<object?>> ActionAsync { get; }

        internal TaskCompletionSource<object?> Completion { get; }

        internal CancellationToken CancellationToken { get; }

        private CancellationTokenSource? _cancellation;

        private const int StateQueued = 0;
        private const int StateRunning = 1;
        private const int StateCanceled = 2;

        private int _state;
        private int _disposed;

        public CommandEnvelope(
            ActorCommandService owner,
            string commandName,
            Func<CancellationToken, Task<object?>> actionAsync,
            TaskCompletionSource<object?> completion,
            CancellationTokenSource cancellationTokenSource) {
            _cancellation = cancellationTokenSource;
            Owner = owner;
            CommandName = commandName;
            ActionAsync = actionAsync;
            Completion = completion;
            CancellationToken = _cancellation.Token;
        }

        internal bool TryBeginExecute() => Interlocked.CompareExchange(ref _state, StateRunning, StateQueued) == StateQueued;

        internal void TryCancelQueued(CancellationToken cancellationToken) {
            if (Interlocked.CompareExchange(ref _state, StateCanceled, StateQueued) != StateQueued) return;
            Completion.TrySetCanceled(cancellationToken);
            Dispose();
        }

        /// <summary>
        /// Disposes the linked token source only on the first call; the caller, the consumer and
        /// the drain may each call it.
        /// </summary>
        public void Dispose() {
            if (Interlocked.Exchange(ref _disposed, 1) == 0) _cancellation!.Dispose();
        }
    }

    /// <summary>
    /// Holds one key's channel, its worker task and a one-slot gate shared by writers and idle
    /// retirement. The retired flag is set once and never cleared, and Dispose releases only the
    /// gate.
    /// </summary>
    private sealed class ActorMailbox : IDisposable {
        public ActorMailbox(Channel<CommandEnvelope> channel, string actorKey) {
            Channel = channel;
            ActorKey = actorKey;
            WriterGate = new SemaphoreSlim(1, 1);
            Worker = Task.CompletedTask;
        }

        internal Channel<CommandEnvelope> Channel { get; }

        internal string ActorKey { get; }

        internal SemaphoreSlim WriterGate { get; }

        internal Task Worker { get; set; }

        internal bool IsRetired => Volatile.Read(ref _isRetired) == 1;
        
        private int _isRetired;

        internal void Retire() => Volatile.Write(ref _isRetired, 1);

        public void Dispose() => WriterGate.Dispose();
    }
}
