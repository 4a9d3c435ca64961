/*
 * Keeps the settings, shared state, lifecycle and diagnostics of a service that writes runtime
 * data batches to storage asynchronously, with a write-ahead journal on disk. StartAsync and
 * StopAsync are serialized by one semaphore: start applies the tune plan, loads recovery state,
 * creates a bounded channel drained by a single flush supervisor task, and only then marks the
 * service running. RecoverAsync replays journaled batches one at a time, counts committed and
 * quarantined ones, and stops early when the journal is unavailable or a quarantine leaves the
 * batch indexed. Health comes from a linked list of acceptance timestamps for pending batches,
 * plus a flag that logs only when a warning begins or ends. Quarantine files are read backwards
 * from their tail to build newest-first summaries for the status page.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using WELBEZO.Boot.Common;
using WELBEZO.Boot.Runtime;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Database;
using WELBEZO.Data.Models.Record;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace WELBEZO.Boot.Services.Data.Stores
{
	/// <summary>
	/// 数据库异步落库服务。
	/// <para>
	/// 数据链：原始批次 -> 车辆快照 -> 引脚/通讯状态校准 -> 通讯/控制/网关日记 -> 行车/开关机指标 -> 预警/告警 -> 平均/最小/最大指标 -> 数据库核心 -> 预写日志缓存 -> 阻塞通道 -> 预置队列数据表 -> 数据库插入。
	/// </para>
	/// <para>
	/// 调度器的生产链路只受通道背压控制，不等待磁盘 I/O 或数据库写入。
	/// </para>
	/// </summary>
	internal sealed partial class DataStoreService
	{
		/// <summary>预写日志恢复目录注册键。</summary>
		/// <remarks>不存在注册值时使用程序目录下的 runtime\recover。</remarks>
		internal const string RecoverStorePathServiceKey = "WELBEZO.Boot.DataStore.RecoverStorePath";

		/// <summary>
		/// Channel capacity used until a tune plan replaces it; the default pending-warning count
		/// is half of it, 32.
		/// </summary>
		private const int DefaultBatchQueueCapacity = 64;
		private const int DefaultRecoverCompactThreshold = 128;
		private const int DefaultRecoverReplayBatchSize = 16;
		private const int DefaultHealthPendingAgeMilliseconds = 2000;
		private const int MaxFlushRetryCount = 5;
		/// <summary>
		/// Retry limit passed to ProcessBatchUntilCommittedAsync for each batch replayed by
		/// RecoverAsync.
		/// </summary>
		private const int RecoverBatchRetryLimit = 3;
		private const int QueueSaturationLogIntervalMilliseconds = 5000;
		private const int RecoverStoreCompactIntervalMilliseconds = 500;
		private const int RecoverStoreCompactFailureLogIntervalMilliseconds = 30000;
		/// <summary>
		/// Lower bound of 4 MiB for the reclaimable-bytes threshold in TryCompactRecoverStore.
		/// </summary>
		private const long RecoverJournalCompactSizeBytes = 4L * 1024L * 1024L;
		internal const int MaxJournalFrameBytes = 64 * 1024 * 1024;
		private const int RecoverSchemaVersion = 5;
		private const int DefaultDiaryWindowSeconds = 60;
		private const int DefaultAlarmWindowSeconds = 60;
		private const int DefaultTrafficWindowSeconds = 30;
		/// <summary>
		/// Window bounds used by ParseWindowMilliseconds to clamp configured seconds before
		/// converting them to milliseconds.
		/// </summary>
		private const int MinDiaryWindowSeconds = 1;
		private const int MaxDiaryWindowSeconds = 3600;
		private const int MinAlarmWindowSeconds = 1;
		private const int MaxAlarmWindowSeconds = 3600;
		private const int MinTrafficWindowSeconds = 1;
		private const int MaxTrafficWindowSeconds = 600;
		private const int RecordCompressCacheMaxCount = 65536;
		private const int RecordCompressCacheRetentionWindowCount = 2;
		private const int RecordCompressTrimIntervalMilliseconds = 1000;
		/// <summary>
		/// File names joined to the recovery directory in the constructor.
		/// </summary>
		private const string RecoverStoreFolderName = "recover";
		private const string RecoverJournalFileName = "recover.wal";
		private const string RecoverSnapshotCompleteMarker = "#snapshot-complete";
		private const string RecoverJournalLockFileName = "recover.lock";
		private const string RecoverQuarantineFileName = "recover.quarantine.wal";
		private const string RecoverQuarantineFallbackFileName = "recover.quarantine.failed.wal";
		/// <summary>
		/// Upper bound on how many quarantine summaries GetQuarantineSnapshots returns, whatever
		/// limit the caller asks for.
		/// </summary>
		private const int MaxQuarantineSnapshotLimit = 100;
		/// <summary>
		/// Only this many bytes at the end of each quarantine file are scanned for summaries.
		/// </summary>
		private const int QuarantineTailReadMaxBytes = 4 * 1024 * 1024;
		private const int RecoverJournalLoadMaxAttempts = 3;
		private const int RecoverJournalLoadRetryDelayMilliseconds = 50;
		private const int FlushSupervisorRetryDelayMilliseconds = 100;
		private const int FlushSupervisorMaxRetryDelayMilliseconds = 1000;
		private const int RecoverJournalFailureBackoffMilliseconds = 1000;
		private const int RecoverJournalFailureLogIntervalMilliseconds = 5000;
		/// <summary>
		/// Run states held in _runState and changed with Interlocked and Volatile, so they can be
		/// checked without taking the lifecycle gate.
		/// </summary>
		private const int RunStateStopped = 0;
		private const int RunStateStarting = 1;
		private const int RunStateRunning = 2;
		private const int RunStateStopping = 3;
		private int _runState;
		private int _disposed;
		private long _nextSequence;
		private long _lastFlushedSequence;
		private long _queueSaturationCount;
		/// <summary>
		/// These tick fields hold Stopwatch timestamps, not DateTime ticks; TryEnterPeriodicWork
		/// and the block deadline compare them with Stopwatch.GetTimestamp.
		/// </summary>
		private long _lastQueueSaturationLogTicks;
		private long _lastRecordTrimTicks;
		private long _lastRecoverStoreCompactTicks;
		private long _lastRecoverStoreCompactFailureLogTicks;
		private long _recoverJournalBlockedUntilTicks;
		private long _lastRecoverJournalFailureLogTicks;
		private long _lastAcceptedSequence;
		/// <summary>
		/// Flags kept as int 0/1 so Interlocked.Exchange and CompareExchange can flip them.
		/// </summary>
		private int _isRecoverStateLoaded;
		private int _isRecovering;
		private int _isRecoverStoreDirty;
		private int _isHealthWarningActive;
		/// <summary>
		/// Tuned values start from the defaults and are overwritten by ApplyRuntimeQueueConfig; the
		/// recover warning count starts at 128 / 8 = 16.
		/// </summary>
		private int _recoverCompactThreshold = DefaultRecoverCompactThreshold;
		private int _recoverReplayBatchSize = DefaultRecoverReplayBatchSize;
		private int _healthPendingWarningCount = DefaultBatchQueueCapacity / 2;
		private int _healthRecoverWarningCount = DefaultRecoverCompactThreshold / 8;
		private int _healthPendingAgeMilliseconds = DefaultHealthPendingAgeMilliseconds;
		private int _recoverJournalEntryCount;
		private int _recoverDeletedEntryCount;
		private int _recoverQuarantinedBatchCount;
		private readonly string _recoverStorePath;
		private readonly string _recoverJournalPath;
		private readonly string _recoverJournalLockPath;
		private readonly string _recoverQuarantinePath;
		private readonly string _recoverQuarantineFallbackPath;
		/// <summary>
		/// Recovery index keyed by idempotency key, compared by ordinal.
		/// </summary>
		private readonly ConcurrentDictionary<string, RecoverEntry> _recoverBatchByIdempotency = new ConcurrentDictionary<string, RecoverEntry>(StringComparer.Ordinal);
		private readonly SortedSet<RecoverBatchOrderKey> _recoverBatchOrder = [];
		private readonly JsonSerializerOptions _recoverSerializerOptions = BuildRecoverSerializerOptions();
		private readonly object _pendingAcceptedBatchSyncRoot = new object();
		private readonly SemaphoreSlim _lifecycleGate = new SemaphoreSlim(1, 1);
		private readonly SemaphoreSlim _recoverStateGate = new SemaphoreSlim(1, 1);
		private readonly object _recoverWriterLockSyncRoot = new object();
		private readonly object _recoverJournalSyncRoot = new object();
		private readonly object _recordCompressLock = new object();
		/// <summary>
		/// Nodes are only ever appended at the tail, so the list holds acceptance timestamps in
		/// acceptance order; each batch keeps its own node so it can be removed without a search.
		/// </summary>
		private readonly LinkedList<long> _pendingAcceptedBatchTicks = [];
		/// <summary>
		/// Aggregation buckets for diary, alarm and traffic records, keyed by the tuple fields that
		/// make two records merge.
		/// </summary>
		private readonly Dictionary<(long CarId, string ClientId, string Target, string Role, string Key), Diary> _diaryAggregateByKey = [];
		private readonly Dictionary<(long CarId, string ClientId, string Target, string Role, string Key), Alarm> _alarmAggregateByKey = [];
		private readonly Dictionary<(long CarId, string TrafficClientId, string MacAddress, bool IsConditionMet), CarTraffic> _trafficAggregateByKey = [];
		private int _diaryWindowMilliseconds = DefaultDiaryWindowSeconds * 1000;
		private int _alarmWindowMilliseconds = DefaultAlarmWindowSeconds * 1000;
		private int _trafficWindowMilliseconds = DefaultTrafficWindowSeconds * 1000;
		private int _batchQueueCapacity = DefaultBatchQueueCapacity;
		/// <summary>
		/// Defaults to twice the compaction threshold, 256 entries; the byte limit below defaults
		/// to 256 MiB.
		/// </summary>
		private int _recoverQueueCapacity = DefaultRecoverCompactThreshold * 2;
		private long _recoverByteLimit = 256L * 1024L * 1024L;
		private readonly System.Threading.Lock _tuneGate = new System.Threading.Lock();
		/// <summary>
		/// Last applied plan; written last in ApplyRuntimeQueueConfig and read with Volatile in
		/// RefreshFleetBudgets' fast path.
		/// </summary>
		private RuntimeAutoTunePlan _storeTunePlan;

		/// <summary>
		/// The channel, lifetime token source and flush task are created together in
		/// StartRuntimeWriter.
		/// </summary>
		private Channel<RuntimeDataBatch> _batchChannel;
		private Task _flushTask;
		private Task _cancelTask;
		private CancellationTokenSource _lifetimeTokenSource;
		private int _stopDrainTimeoutMilliseconds = 5000;
		private FileStream _recoverWriterLockStream;
		private RecoverJournalSession _recoverJournalSession;
		private long _recoverBytes;
		private PersistedDataBatch _recentPayload;
		/// <summary>持久化基准阶段观察器。</summary>
		/// <remarks>
		/// 仅供受控测试采集 WAL 与队列预置表阶段耗时。正常启动不注册该委托。
		/// 该委托及其异常均不得影响生产持久化链路。
		/// </remarks>
		internal Action<string, double> MeasureStage { get; set; }

		/// <summary>
		/// Isolates the optional benchmark observer: any exception it throws is logged at debug
		/// level and swallowed, so measurement can't break persistence.
		/// </summary>
		private void ReportStage(string stage, double milliseconds)
		{
			try
			{
				MeasureStage?.Invoke(stage, milliseconds);
			}
			catch (Exception exception)
			{
				this.DataService.BootService.Logger.LogDebug(exception, "持久化基准观察器异常。");
			}
		}

		/// <summary>
		/// Returns 0 when no observer is registered; MeasureEnd treats 0 as "not measuring" and
		/// skips the elapsed-time call.
		/// </summary>
		private long MeasureStart()
			=> MeasureStage is null ? 0L : Stopwatch.GetTimestamp();

		private void MeasureEnd(string stage, long started)
		{
			if (started == 0L) return;
			ReportStage(stage, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
		}

		/// <summary>
		/// Static, so the delegate is passed in; Flush(true) asks the OS to flush file buffers to
		/// disk, and payload and tombstone fsync times are also reported under the shared
		/// "wal.fsync" stage.
		/// </summary>
		private static void FlushJournal(FileStream stream, string stage, Action<string, double> measure)
		{
			var started = measure is null ? 0L : Stopwatch.GetTimestamp();
			stream.Flush(true);
			if (started == 0L) return;
			var elapsed = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
			measure(stage, elapsed);
			if (stage == "wal.payload.fsync" || stage == "wal.tombstone.fsync") measure("wal.fsync", elapsed);
		}

		/// <summary>数据库基础服务依赖。</summary>
		internal DataService DataService { get; }

		bool IsRecovering => Volatile.Read(ref _isRecovering) == 1;
		bool IsRunning => Volatile.Read(ref _runState) == RunStateRunning;

		/// <summary>确定预写日志恢复目录与文件路径。</summary>
		internal DataStoreService(DataService dataService)
		{
			DataService = dataService;
			// An optional keyed string service overrides the recovery directory; null or
			// whitespace falls back to runtime/recover under the application base directory.
			var configuredRecoverStorePath = dataService.BootService.ServiceProvider.GetKeyedService<string>(RecoverStorePathServiceKey);
			_recoverStorePath = string.IsNullOrWhiteSpace(configuredRecoverStorePath)
				? Path.Combine(AppContext.BaseDirectory, "runtime", RecoverStoreFolderName)
				: configuredRecoverStorePath;
			_recoverJournalPath = Path.Combine(_recoverStorePath, RecoverJournalFileName);
			_recoverJournalLockPath = Path.Combine(_recoverStorePath, RecoverJournalLockFileName);
			_recoverQuarantinePath = Path.Combine(_recoverStorePath, RecoverQuarantineFileName);
			_recoverQuarantineFallbackPath = Path.Combine(_recoverStorePath, RecoverQuarantineFallbackFileName);
		}

		/// <summary>
		/// 按车辆总数重算队列容量、恢复字节上限与批量。
		/// <para>
		/// 队列容量仅在启动前用于创建通道；其余参数与健康阈值在运行中直接更新。
		/// </para>
		/// </summary>
		internal void RefreshFleetBudgets()
		{
			// An empty car list still counts as one car, so a plan is always built for at least 1.
			var carCount = Math.Max(1, DataService.BootService.CarAllList.Count);
			// Double-checked: a lock-free read skips work when the plan already matches, and the
			// check is repeated under _tuneGate so two callers don't both build and apply a plan.
			if (Volatile.Read(ref _storeTunePlan)?.CarCount == carCount) return;
			using var scope = _tuneGate.EnterScope();
			if (_storeTunePlan?.CarCount == carCount) return;
			ApplyRuntimeQueueConfig(DataService.BootService.BuildRuntimeTunePlan(carCount));
		}

		private void ApplyRuntimeQueueConfig(RuntimeAutoTunePlan tunePlan)
		{
			var recoverCapacity = tunePlan.DataStoreRecoverQueueCapacity;
			// The channel is created with _batchQueueCapacity at start, so it only changes while
			// not running; while running, the pending-warning clamp below still uses the old
			// capacity.
			if (!IsRunning) _batchQueueCapacity = tunePlan.DataStoreBatchQueueCapacity;
			_recoverQueueCapacity = recoverCapacity;
			_recoverByteLimit = tunePlan.DataStoreRecoverByteLimit;
			// Example: a recover capacity of 256 gives 256 / 4 = 64; a capacity of 64 gives 16,
			// which is raised to the minimum of 32.
			_recoverCompactThreshold = Math.Clamp(recoverCapacity / 4, 32, 4096);
			_recoverReplayBatchSize = Math.Clamp(tunePlan.DataStoreRecoverDrainPerTick, 8, 256);
			_healthPendingWarningCount = Math.Clamp(tunePlan.DataStoreHealthPendingWarningCount, 1, _batchQueueCapacity);
			_healthRecoverWarningCount = Math.Clamp(tunePlan.DataStoreHealthRecoverWarningCount, 1, recoverCapacity);
			_healthPendingAgeMilliseconds = Math.Clamp(tunePlan.DataStoreHealthPendingAgeMilliseconds, 100, 60000);
			_stopDrainTimeoutMilliseconds = Math.Clamp(DataService.BootService.DataStoreStopDrainTimeoutMilliseconds, 1_000, 60_000);
			// Published after every other field is set, so a reader that sees the new plan's car
			// count won't skip a half-applied update.
			Volatile.Write(ref _storeTunePlan, tunePlan);
		}

		/// <summary>应用聚合窗口配置。</summary>
		internal void ApplyWindowConfig(string diaryWindowSeconds, string alarmWindowSeconds, string trafficWindowSeconds)
		{
			// Volatile writes let running aggregation code see the new windows without a lock.
			Volatile.Write(ref _diaryWindowMilliseconds, ParseWindowMilliseconds(diaryWindowSeconds, DefaultDiaryWindowSeconds, MinDiaryWindowSeconds, MaxDiaryWindowSeconds));
			Volatile.Write(ref _alarmWindowMilliseconds, ParseWindowMilliseconds(alarmWindowSeconds, DefaultAlarmWindowSeconds, MinAlarmWindowSeconds, MaxAlarmWindowSeconds));
			Volatile.Write(ref _trafficWindowMilliseconds, ParseWindowMilliseconds(trafficWindowSeconds, DefaultTrafficWindowSeconds, MinTrafficWindowSeconds, MaxTrafficWindowSeconds));
		}

		private static int ParseWindowMilliseconds(string value, int fallback, int min, int max)
		{
			// Unparsable, zero or negative input uses the fallback; for example "abc" for the
			// diary window gives 60 000 ms, and "7200" is clamped to 3600, giving 3 600 000 ms.
			if (!int.TryParse(value, out var seconds) || seconds <= 0) seconds = fallback;
			return Math.Clamp(seconds, min, max) * 1000;
		}

		/// <summary>启动队列消费者。</summary>
		internal async Task StartAsync(CancellationToken cancellationToken)
		{
			// One gate serializes start and stop, so state changes and channel creation never
			// interleave.
			await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
			try
			{
				ThrowIfDisposed();
				cancellationToken.ThrowIfCancellationRequested();
				// If an earlier stop left the service in the stopping state, finish that stop
				// before trying to start.
				if (Volatile.Read(ref _runState) == RunStateStopping) await StopCoreAsync(cancellationToken).ConfigureAwait(false);
				// Only a stopped service moves to starting; a service that is already starting or
				// running returns without error.
				if (Interlocked.CompareExchange(ref _runState, RunStateStarting, RunStateStopped) != RunStateStopped) return;
				// Order matters: the plan sets _batchQueueCapacity before StartRuntimeWriter
				// creates the channel, and recovery state is loaded before any batch can be
				// accepted.
				ApplyRuntimeQueueConfig(DataService.BootService.RuntimeTunePlan);
				await EnsureRecoverStateLoadedAsync(cancellationToken).ConfigureAwait(false);
				StartRuntimeWriter();
				// Running is published only after the channel and flush task exist, since
				// IsRunning gates use of them.
				Volatile.Write(ref _runState, RunStateRunning);
				DataService.BootService.Logger.LogInformation("预写日志参数已自动调整：车辆[{CarCount}]，队列[{BatchQueueCapacity}]，整理阈值[{RecoverCompactThreshold}]，启动恢复批量[{RecoverReplayBatchSize}]，告警阈值[待提交:{PendingWarningCount},恢复:{RecoverWarningCount},账龄:{PendingAge}ms]。", DataService.BootService.RuntimeTunePlan.CarCount, _batchQueueCapacity, _recoverCompactThreshold, _recoverReplayBatchSize, _healthPendingWarningCount, _healthRecoverWarningCount, _healthPendingAgeMilliseconds);
			}
			catch
			{
				// Roll back only a start this call began; a failure in another state is rethrown
				// without stopping.
				if (Volatile.Read(ref _runState) == RunStateStarting) await StopCoreAsync(cancellationToken).ConfigureAwait(false);
				throw;
			}
			finally
			{
				_lifecycleGate.Release();
			}
		}

		/// <summary>启动数据库推送链前把外部恢复文件中的批次重新送入队列。</summary>
		internal async Task RecoverAsync(CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			await EnsureRecoverStateLoadedAsync(cancellationToken).ConfigureAwait(false);
			// Set after the state is loaded; while it is 1, TryCompactRecoverStore skips
			// compaction so the journal isn't rewritten during replay.
			Interlocked.Exchange(ref _isRecovering, 1);
			try
			{
				if (!TryGetNextRecoverBatch(out var batch))
				{
					// The snapshot is written even when nothing needs replaying.
					PersistRecoverStoreSnapshot();
					return;
				}
				var stopwatch = Stopwatch.StartNew();
				int recoveredCount = 0;
				int quarantinedCount = 0;
				// A `continue` in this do-while jumps to the while condition, so each committed
				// batch moves on to the next journaled batch.
				do
				{
					cancellationToken.ThrowIfCancellationRequested();
					try
					{
						// 恢复文件由同一管线清理：只有批次成功获得目标关系后才删除恢复条目；数据库临时失败会受限重试。
						if (await TryRecoverBatchAsync(batch, cancellationToken).ConfigureAwait(false))
						{
							recoveredCount++;
							continue;
						}
					}
					catch (RecoverJournalUnavailableException)
					{
						// 保留批次并终止本轮恢复。
						break;
					}
					// Reached when TryRecoverBatchAsync returns false, meaning the batch went to
					// quarantine or the quarantine attempt returned false.
					quarantinedCount++;
					// 批次仍在恢复索引中说明隔离未成功：保留批次供下次启动再次处理，并终止本轮恢复。
					if (!string.IsNullOrWhiteSpace(batch.IdempotencyKey) && _recoverBatchByIdempotency.ContainsKey(batch.IdempotencyKey))
					{
						DataService.BootService.Logger.LogCritical("预写日志恢复批次隔离文件不可写，已保留批次并停止本轮恢复，避免数据丢失：序列[{Sequence}]，幂等键[{Key}]。", batch.Sequence, batch.IdempotencyKey);
						break;
					}
				}
				while (TryGetNextRecoverBatch(out batch));
				// Written after the loop, including after an early break, so the journal reflects
				// the entries removed so far.
				PersistRecoverStoreSnapshot();
				stopwatch.Stop();
				DataService.BootService.Logger.LogInformation("预写日志恢复完成：批次[{Count}]，隔离[{QuarantineCount}]，耗时[{ElapsedMilliseconds}]毫秒。", recoveredCount, quarantinedCount, stopwatch.ElapsedMilliseconds);
			}
			finally
			{
				// Cleared in finally so compaction isn't suppressed forever after a failed or
				// cancelled replay.
				Interlocked.Exchange(ref _isRecovering, 0);
			}
		}

		/// <summary>启动恢复只隔离确认的坏批次；数据库临时故障不能判定为坏批次。</summary>
		private async Task<bool> TryRecoverBatchAsync(RuntimeDataBatch batch, CancellationToken cancellationToken)
		{
			try
			{
				// Returns whether the batch was committed within RecoverBatchRetryLimit attempts;
				// exceptions other than the poison exception propagate to RecoverAsync.
				return await ProcessBatchUntilCommittedAsync(batch, cancellationToken, RecoverBatchRetryLimit).ConfigureAwait(false);
			}
			catch (RuntimeDataBatchPoisonException exception)
			{
				// Only a batch that has been identified as poison is quarantined, using its inner
				// exception as the recorded cause when there is one.
				return TryQuarantineRecoverBatch(exception.Batch, exception.InnerException ?? exception);
			}
		}

		/// <summary>停止队列消费者并清理索引。</summary>
		internal async Task StopAsync(CancellationToken cancellationToken)
		{
			// The gate wait ignores cancellation so a stop request is never skipped; the token
			// only reaches StopCoreAsync.
			await _lifecycleGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
			try
			{
				await StopCoreAsync(cancellationToken).ConfigureAwait(false);
			}
			finally
			{
				_lifecycleGate.Release();
			}
		}

		private void StartRuntimeWriter()
		{
			// Wait mode makes producers pause when the queue is full, which is the backpressure on
			// the producer chain; a single reader matches the one flush task.
			var channelOptions = new BoundedChannelOptions(_batchQueueCapacity)
			{
				FullMode = BoundedChannelFullMode.Wait,
				SingleReader = true,
				SingleWriter = false,
				AllowSynchronousContinuations = false
			};
			var channel = Channel.CreateBounded<RuntimeDataBatch>(channelOptions);
			var lifetimeTokenSource = new CancellationTokenSource();
			// Started with CancellationToken.None so the supervisor always runs; shutdown goes
			// through the lifetime token instead.
			var flushTask = Task.Run(() => FlushLoopSupervisorAsync(channel.Reader, lifetimeTokenSource.Token), CancellationToken.None);
			_batchChannel = channel;
			_lifetimeTokenSource = lifetimeTokenSource;
			_flushTask = flushTask;
		}

		private void TryCompactRecoverStore()
		{
			// Skipped during replay or when nothing has changed since the last snapshot.
			if (IsRecovering || Volatile.Read(ref _isRecoverStoreDirty) == 0) return;
			var liveBytes = Interlocked.Read(ref _recoverBytes);
			// Reclaimable bytes are the journal file length minus the bytes of live entries.
			var reclaimableBytes = GetRecoverJournalLength() - liveBytes;
			// 大墓碑阈值只进一步限制频率，不能变成时间阈值满足后始终不整理的硬门槛。
			var reclaimableThreshold = Math.Clamp(reclaimableBytes / Math.Max(1, _recoverDeletedEntryCount) * _recoverReplayBatchSize, RecoverJournalCompactSizeBytes, Math.Max(RecoverJournalCompactSizeBytes, _recoverByteLimit / 4));
			// && binds tighter than ||: compact only when dead bytes are at least the live bytes,
			// the deleted count or the dead size reaches its threshold, and 500 ms have passed
			// since the last attempt.
			if (reclaimableBytes < liveBytes
				|| _recoverDeletedEntryCount < _recoverCompactThreshold && reclaimableBytes < reclaimableThreshold
				|| !TryEnterPeriodicWork(ref _lastRecoverStoreCompactTicks, RecoverStoreCompactIntervalMilliseconds)) return;
			// A failed compaction is logged and left for a later attempt; it never propagates to
			// the caller.
			try { PersistRecoverStoreSnapshot(); }
			catch (Exception exception) { DataService.BootService.Logger.LogWarning(exception, "整理预写日志恢复文件失败。"); }
		}

		private long GetRecoverJournalLength()
		{
			// A missing file, or an I/O or access error, reads as length 0.
			try { return File.Exists(_recoverJournalPath) ? new FileInfo(_recoverJournalPath).Length : 0L; }
			catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException) { return 0L; }
		}

		private static bool TryEnterPeriodicWork(ref long lastTicks, int intervalMilliseconds)
			=> TryEnterPeriodicWork(ref lastTicks, Stopwatch.GetTimestamp(), intervalMilliseconds);

		private static bool TryEnterPeriodicWork(ref long lastTicks, long nowTicks, int intervalMilliseconds)
		{
			// Example: with a Stopwatch frequency of 10 000 000 per second, 500 ms is 5 000 000
			// ticks.
			var intervalTicks = (long)(intervalMilliseconds * (Stopwatch.Frequency / 1000d));
			long current;
			do
			{
				current = Volatile.Read(in lastTicks);
				// Inside the interval the call is refused; a stored timestamp later than now is
				// treated as expired and lets the call proceed.
				if (nowTicks >= current && nowTicks - current < intervalTicks) return false;
			}
			while (Interlocked.CompareExchange(ref lastTicks, nowTicks, current) != current);
			return true;
		}

		private static void NormalizeFileAttributes(string path)
		{
			// Windows only: clears the read-only, hidden, system, temporary and offline
			// attributes, leaving the other attributes unchanged; without the read-only bit the
			// file can be written to.
			if (!OperatingSystem.IsWindows() || !File.Exists(path)) return;
			var attributes = File.GetAttributes(path);
			var normalizedAttributes = attributes & ~(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System | FileAttributes.Temporary | FileAttributes.Offline);
			if (normalizedAttributes != attributes) File.SetAttributes(path, normalizedAttributes);
		}

		private bool IsRecoverJournalBlocked()
			=> Stopwatch.GetTimestamp() < Volatile.Read(in _recoverJournalBlockedUntilTicks);

		private void BlockRecoverJournal(Exception exception, RuntimeDataBatch batch)
		{
			var now = Stopwatch.GetTimestamp();
			// Deadline is 1000 ms from now, in Stopwatch ticks; IsRecoverJournalBlocked compares
			// against it.
			var until = now + (long)(RecoverJournalFailureBackoffMilliseconds * (Stopwatch.Frequency / 1000d));
			UpdateMonotonicSequence(ref _recoverJournalBlockedUntilTicks, until);
			// Marks the store dirty so a later compaction writes a fresh snapshot.
			MarkRecoverStoreDirty();
			// 退避状态下不为每一批重复记录异常堆栈。
			if (!TryEnterPeriodicWork(ref _lastRecoverJournalFailureLogTicks, now, RecoverJournalFailureLogIntervalMilliseconds)) return;
			DataService.BootService.Logger.LogWarning(exception, "预写日志暂不可写：序列[{Sequence}]，幂等键[{Key}]，已落盘[{Persisted}]，退避[{Delay}]毫秒。", batch.Sequence, batch.IdempotencyKey, batch.Phase >= RuntimeDataBatchPhase.Persisted, RecoverJournalFailureBackoffMilliseconds);
		}

		private void TrackAcceptedBatch(RuntimeDataBatch batch)
		{
			lock (_pendingAcceptedBatchSyncRoot)
			{
				// A batch already tracked keeps its original timestamp, so tracking it twice
				// doesn't reset its age or add a second node.
				if (batch.PendingState.Node is not null) return;
				batch.PendingState.Node = _pendingAcceptedBatchTicks.AddLast(Stopwatch.GetTimestamp());
			}
			UpdateMonotonicSequence(ref _lastAcceptedSequence, batch.Sequence);
			SyncHealthWarning();
		}

		private void RejectPendingQueuedBatches(ChannelReader<RuntimeDataBatch> reader)
		{
			while (reader.TryRead(out var batch)) CompleteUncommittedBatch(batch, new RecoverJournalUnavailableException(batch, null));
		}

		private void ReleaseAcceptedBatch(RuntimeDataBatch batch)
		{
			lock (_pendingAcceptedBatchSyncRoot)
			{
				var node = batch.PendingState.Node;
				// Untracked or already released batches are ignored, so release can be called more
				// than once.
				if (node is null) return;
				_pendingAcceptedBatchTicks.Remove(node);
				batch.PendingState.Node = null;
			}
			SyncHealthWarning();
		}

		private void SyncHealthWarning()
		{
			var state = GetHealthWarningState();
			if (state.ShouldWarn)
			{
				// Only the 0-to-1 transition logs, so repeated checks while unhealthy stay silent.
				if (Interlocked.CompareExchange(ref _isHealthWarningActive, 1, 0) != 0) return;
				DataService.BootService.Logger.LogWarning("预写日志健康告警：待提交批次[{PendingCount}] 最老待提交[{OldestAge}ms] 最后受理序列[{AcceptedSequence}] 最后完成序列[{FlushedSequence}] 队列容量[{Capacity}] 恢复批次[{RecoverBatchCount}] 隔离批次[{QuarantinedBatchCount}] 队列饱和[{QueueSaturationCount}]。", state.PendingBatchCount, state.OldestPendingAgeMilliseconds, state.LastAcceptedSequence, state.LastFlushedSequence, _batchQueueCapacity, state.RecoverBatchCount, state.RecoverQuarantinedBatchCount, state.QueueSaturationCount);
				return;
			}
			// Likewise only the 1-to-0 transition logs that health has recovered.
			if (Interlocked.CompareExchange(ref _isHealthWarningActive, 0, 1) != 1) return;
			DataService.BootService.Logger.LogInformation("预写日志健康状态已恢复：当前待提交[{PendingCount}] 当前最老待提交[{OldestAge}ms] 最后受理序列[{AcceptedSequence}] 最后完成序列[{FlushedSequence}] 恢复批次[{RecoverBatchCount}]。", state.PendingBatchCount, state.OldestPendingAgeMilliseconds, state.LastAcceptedSequence, state.LastFlushedSequence, state.RecoverBatchCount);
		}

		/// <summary>获取状态页使用的持久化健康快照。</summary>
		internal DataStoreHealthSnapshot GetHealthSnapshot()
		{
			var state = GetHealthWarningState();
			// Recovering is reported only while replay is running and recovery batches remain.
			return new DataStoreHealthSnapshot(IsRunning, IsRecovering && state.RecoverBatchCount > 0, Volatile.Read(ref _isRecoverStoreDirty) == 1, _batchQueueCapacity, _recoverCompactThreshold, _recoverReplayBatchSize, _healthPendingWarningCount, _healthRecoverWarningCount, _healthPendingAgeMilliseconds, state.LastAcceptedSequence, state.LastFlushedSequence, state.PendingBatchCount, state.OldestPendingAgeMilliseconds, state.RecoverBatchCount, _recoverQueueCapacity, Interlocked.Read(ref _recoverBytes), _recoverByteLimit, GetRecoverJournalLength(), _recoverJournalEntryCount, _recoverDeletedEntryCount, state.RecoverQuarantinedBatchCount, state.QueueSaturationCount, state.ShouldWarn);
		}

		/// <summary>读取最近的预写日志隔离批次摘要。</summary>
		internal IReadOnlyList<DataStoreQuarantineSnapshot> GetQuarantineSnapshots(int limit)
		{
			// Zero or negative limits return an empty list without touching the files.
			if (limit <= 0) return [];
			// 状态页控制上限，但仍保持批次总数占用的有界内存。
			var returnedLimit = Math.Clamp(limit, 1, MaxQuarantineSnapshotLimit);
			// 保留足够候选集，随后按字段时间和序列确定性排序，避免依赖文件物理顺序。
			var result = new List<DataStoreQuarantineSnapshot>(returnedLimit * 2);
			AppendQuarantineSnapshots(_recoverQuarantinePath, returnedLimit, result, TryReadQuarantineEntry);
			AppendQuarantineSnapshots(_recoverQuarantineFallbackPath, returnedLimit, result, TryReadQuarantineFailureEntry);
			if (result.Count <= 1) return result;
			result.Sort(CompareQuarantineSnapshotDescending);
			if (result.Count > returnedLimit) result.RemoveRange(returnedLimit, result.Count - returnedLimit);
			return result;
		}

		/// <summary>
		/// Newest quarantine time first; on equal times the higher sequence comes first.
		/// </summary>
		private static int CompareQuarantineSnapshotDescending(DataStoreQuarantineSnapshot left, DataStoreQuarantineSnapshot right)
		{
			var comparison = right.QuarantinedAt.CompareTo(left.QuarantinedAt);
			return comparison == 0 ? right.Sequence.CompareTo(left.Sequence) : comparison;
		}

		private void AppendQuarantineSnapshots(string path, int limit, List<DataStoreQuarantineSnapshot> result, Func<string, DataStoreQuarantineSnapshot?> readEntry)
		{
			// A missing file adds nothing; blank or unparsable lines are skipped and don't count
			// toward the limit.
			if (!File.Exists(path)) return;
			try
			{
				var appended = 0;
				foreach (var line in EnumerateTailLinesNewestFirst(path, QuarantineTailReadMaxBytes))
				{
					if (string.IsNullOrWhiteSpace(line)) continue;
					var item = readEntry(line);
					if (item is null) continue;
					result.Add(item.Value);
					// Returning early ends the iterator, which disposes the stream it opened.
					if (++appended >= limit) return;
				}
			}
			catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
			{
				// Read errors are logged at debug level, and entries already added from this file
				// are kept.
				DataService.BootService.Logger.LogDebug(exception, "读取预写日志隔离文件失败，已跳过：文件[{FilePath}]。", path);
			}
		}

		private static IEnumerable<string> EnumerateTailLinesNewestFirst(string path, int maxBytes)
		{
			// Shared read/write/delete access lets the file be read while other code appends to it
			// or removes it.
			using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			var position = stream.Length;
			// 只读取文件尾部的有限窗口。
			var remainingBytes = Math.Min(position, maxBytes);
			var buffer = new byte[81920];
			var suffix = new List<byte[]>();
			var suffixBytes = 0;
			while (remainingBytes > 0)
			{
				var count = (int)Math.Min(buffer.Length, remainingBytes);
				position -= count;
				remainingBytes -= count;
				stream.Position = position;
				var offset = 0;
				while (offset < count)
				{
					var read = stream.Read(buffer, offset, count - offset);
					// A read that returns 0 (for example because the file shrank) ends the
					// enumeration.
					if (read <= 0) yield break;
					offset += read;
				}
				var end = count;
				for (var index = count - 1; index >= 0; index--)
				{
					// Each newline ends the line after it; the text past it in this chunk joins
					// any pieces of the same line saved from later chunks.
					if (buffer[index] != (byte)'\n') continue;
					var segmentLength = end - index - 1;
					if (segmentLength > 0)
					{
						suffix.Add(buffer[(index + 1)..end]);
						suffixBytes += segmentLength;
					}
					// Blank lines come out as empty strings, which the caller filters out.
					yield return SplitNewestQuarantineLine(suffix, ref suffixBytes, position + index + 1);
					end = index;
				}
				// Text before the first newline in this chunk belongs to a line that continues in
				// the previous chunk, so it is kept as a suffix piece.
				if (end > 0)
				{
					suffix.Add(buffer[..end]);
					suffixBytes += end;
				}
			}
			// What is left is the first line in the window; when the window starts mid-file, that
			// line may be cut off, and the entry readers return null for text that doesn't
			// deserialize.
			if (suffix.Count > 0) yield return SplitNewestQuarantineLine(suffix, ref suffixBytes, position);
		}

		private static string SplitNewestQuarantineLine(List<byte[]> suffix, ref int suffixBytes, long lineStart)
		{
			if (lineStart > 0 && suffixBytes == 0) return string.Empty;
			var bytes = new byte[suffixBytes];
			var offset = 0;
			// Pieces were collected from the end backwards, so they are copied in reverse to
			// restore byte order.
			for (var index = suffix.Count - 1; index >= 0; index--)
			{
				var segment = suffix[index];
				Buffer.BlockCopy(segment, 0, bytes, offset, segment.Length);
				offset += segment.Length;
			}
			suffix.Clear();
			suffixBytes = 0;
			// Decoding happens only after the pieces are joined, so a multi-byte UTF-8 character
			// split across chunks still decodes correctly.
			return Encoding.UTF8.GetString(bytes);
		}

		private DataStoreQuarantineSnapshot? TryReadQuarantineEntry(string line)
		{
			try
			{
				var entry = JsonSerializer.Deserialize<RecoverQuarantineEntry>(line, _recoverSerializerOptions);
				// An entry without a batch gives null, so it is skipped instead of shown.
				return entry?.Batch is null ? null : new DataStoreQuarantineSnapshot(entry.QuarantinedAt, entry.Batch.Sequence, entry.Batch.IdempotencyKey, entry.Batch.RetryCount, entry.ErrorType, entry.ErrorMessage);
			}
			catch (Exception exception) when (exception is JsonException || exception is NotSupportedException) { return null; }
		}

		private DataStoreQuarantineSnapshot? TryReadQuarantineFailureEntry(string line)
		{
			try
			{
				var entry = JsonSerializer.Deserialize<RecoverQuarantineFailureEntry>(line, _recoverSerializerOptions);
				// The fallback file stores the sequence, key and retry count directly on the
				// entry, not in a nested batch.
				return entry is null ? null : new DataStoreQuarantineSnapshot(entry.QuarantinedAt, entry.Sequence, entry.IdempotencyKey, entry.RetryCount, entry.ErrorType, entry.ErrorMessage);
			}
			catch (Exception exception) when (exception is JsonException || exception is NotSupportedException) { return null; }
		}
	}
}
