/*
 * Serializes access to shared core state through one Lock with reentrant scopes, and measures how
 * long callers wait for it and hold it. Enter acquires the lock only for the outermost scope and
 * records the wait. Exit records the hold, closes a five-second window when one is due, publishes
 * its snapshot through a volatile reference, releases the lock and then logs.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace WELBEZO.Core.Locks;

/// <summary>
/// FasterKV 之外会读写共享内存的核心同步，如会话、发布状态指针与维护操作。
/// 本类型是这些路径的统一入口，可重入，但写作用域内允许重复写入或读取。
///
/// .NET 10 的 <see cref="Lock"/> 已区分本实例是否被当前线程持有，调用方也无需理解底层类型不同。
/// </summary>
internal sealed class LockManager : IDisposable
{
	/// <summary>
	/// A window closes at the first outermost exit after this many seconds have passed since it
	/// began, so an idle lock keeps a window open longer.
	/// </summary>
	private const int WindowSeconds = 5;
	/// <summary>写锁等待的侦察门槛。它对应当前自动备份的非阻断目标，并非普通读热路径预算。</summary>
	private const double WriteWaitSloMs = 5;
	/// <summary>
	/// Bucket upper edges in milliseconds; values above 1000 go to one extra overflow bucket.
	/// </summary>
	private static readonly double[] Bounds = [0.05, 0.1, 0.2, 0.5, 1, 2, 5, 10, 20, 50, 100, 200, 500, 1000];

	private readonly Lock _gate = new();
	private readonly Metrics _metrics = new();
	private readonly long _started = Stopwatch.GetTimestamp();
	private ILogger Logger { get; set; }
	private long _windowStarted = Stopwatch.GetTimestamp();
	private long _enteredAt;
	private bool _readOnly;
	private bool _disposed;
	/// <summary>
	/// Replaced whole so that readers without the lock see one consistent report; the initial
	/// report has CompletedAt zero.
	/// </summary>
	private Report _report = new(default, 0);

	public LockManager(ILogger logger)
	{
		Logger = logger;
	}

	/// <summary>是否已处于本实例的某个作用域内。</summary>
	internal bool IsHeldByCurrentThread => _gate.IsHeldByCurrentThread;

	/// <summary>读取最近完成的指标窗口；窗口完成后即原子发布，不等待调用方关闭当前作用域。</summary>
	internal LockHealthSnapshot GetHealthSnapshot()
	{
		var report = Volatile.Read(ref _report);
		var snapshot = report.Value with
		{
			AgeMilliseconds = report.CompletedAt == 0 ? 0
				: (long)Stopwatch.GetElapsedTime(report.CompletedAt).TotalMilliseconds
		};
		return snapshot;
	}

	/// <summary>读取本实例创建以来的累计统计，用于判断是否存在长尾等待。</summary>
	internal LockHealthSnapshot GetLifetimeSnapshot()
	{
		// Histograms are only changed under the lock; false selects cumulative counts and the
		// lifetime maximum.
		lock (_gate)
		{
			return _metrics.Snapshot(Stopwatch.GetElapsedTime(_started).TotalSeconds, false);
		}
	}

	internal T Read<T>(Func<T> run)
	{
		var count = Enter(false);
		try { return run(); }
		finally { Exit(count); }
	}

	/// <summary>读取路径的轻载形态，避免构造会逃逸到调用方的局部回调对象。</summary>
	internal T Read<TState, T>(TState state, Func<TState, T> run)
	{
		var count = Enter(false);
		try { return run(state); }
		finally { Exit(count); }
	}

	internal void Read(Action run)
	{
		var count = Enter(false);
		try { run(); }
		finally { Exit(count); }
	}

	internal T Write<T>(Func<T> run)
	{
		var count = Enter(true);
		try { return run(); }
		finally { Exit(count); }
	}

	internal void Write(Action run)
	{
		var count = Enter(true);
		try { run(); }
		finally { Exit(count); }
	}

	/// <summary>标记为已释放；此后进入作用域会抛出 <see cref="ObjectDisposedException"/>。</summary>
	public void Dispose()
	{
		Volatile.Write(ref _disposed, true);
	}

	/// <summary>
	/// Returns true only when this call acquired the lock; nested calls return false, so their Exit
	/// changes nothing.
	/// </summary>
	private bool Enter(bool write)
	{
		ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed), this);
		if (_gate.IsHeldByCurrentThread)
		{
			// Only a write nested in a read throws; any nested read, and a write nested in a
			// write, just returns false.
			if (write && _readOnly) throw new LockRecursionException("读作用域不能升级为写作用域。");
			return false;
		}
		var waitStart = Stopwatch.GetTimestamp();
		_gate.Enter();
		// Dispose may run during the wait, so the flag is checked again and the lock is released
		// before throwing.
		if (Volatile.Read(ref _disposed))
		{
			_gate.Exit();
			throw new ObjectDisposedException(nameof(LockManager));
		}
		_readOnly = !write;
		_enteredAt = Stopwatch.GetTimestamp();
		var wait = Stopwatch.GetElapsedTime(waitStart, _enteredAt).TotalMilliseconds;
		_metrics.Wait(write).Record(wait);
		return true;
	}

	private void Exit(bool entered)
	{
		if (!entered) return;
		var now = Stopwatch.GetTimestamp();
		var hold = Stopwatch.GetElapsedTime(_enteredAt, now).TotalMilliseconds;
		_metrics.Hold(!_readOnly).Record(hold);
		var seconds = Stopwatch.GetElapsedTime(_windowStarted, now).TotalSeconds;
		Report? completed = null;
		// The snapshot is published before the reset and while the lock is still held, so readers
		// see either the old report or the new one.
		if (seconds >= WindowSeconds)
		{
			completed = new(_metrics.Snapshot(seconds), now);
			Volatile.Write(ref _report, completed);
			_metrics.ResetWindow();
			_windowStarted = now;
		}
		_readOnly = false;
		_gate.Exit();
		// Logging runs after the release, so it adds nothing to the measured hold.
		if (completed is not { } done) return;
		var h = done.Value;
		if (Logger.IsEnabled(LogLevel.Debug))
			Logger.LogDebug("核心锁窗口统计：时长[{Seconds:F3}s] 读[{ReadCount}] 等待p99[{ReadP99:F3}ms] 持有p99[{ReadHold:F3}ms]；写[{WriteCount}] 等待p99[{WriteP99:F3}ms] 持有p99[{WriteHold:F3}ms]。",
				h.Seconds, h.ReadCount, h.ReadP99WaitMs, h.ReadP99HoldMs, h.WriteCount, h.WriteP99WaitMs, h.WriteP99HoldMs);
		// Warns only when there are at least four writes and the p99 wait is above 5 ms, and skips
		// windows longer than 15 seconds; under a debugger it logs at Debug instead.
		if (h.WriteCount >= 4 && h.WriteP99WaitMs > WriteWaitSloMs && seconds <= WindowSeconds * 3)
			Logger.Log(Debugger.IsAttached ? LogLevel.Debug : LogLevel.Warning, "核心写锁等待超过SLO：窗口[{Seconds:F3}s] p99[{P99:F3}ms]，目标[{Slo}ms]。", seconds, h.WriteP99WaitMs, WriteWaitSloMs);
	}
	private sealed record Report(LockHealthSnapshot Value, long CompletedAt);

	private sealed class Metrics
	{
		private readonly Histogram _read = new();
		private readonly Histogram _write = new();
		private readonly Histogram _readHold = new();
		private readonly Histogram _writeHold = new();

		internal Histogram Wait(bool write) => write ? _write : _read;
		internal Histogram Hold(bool write) => write ? _writeHold : _readHold;

		internal LockHealthSnapshot Snapshot(double seconds, bool window = true)
		{
			var r = _read.Snapshot(window);
			var w = _write.Snapshot(window);
			var rh = _readHold.Snapshot(window);
			var wh = _writeHold.Snapshot(window);
			return new(r.Count, r.Avg, r.P95, r.P99, r.Max, w.Count, w.Avg, w.P95, w.P99, w.Max)
			{
				Seconds = seconds,
				AtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
				ReadP99HoldMs = rh.P99, ReadMaxHoldMs = rh.Max,
				WriteP99HoldMs = wh.P99, WriteMaxHoldMs = wh.Max
			};
		}

		internal void ResetWindow()
		{
			_read.ResetWindow();
			_write.ResetWindow();
			_readHold.ResetWindow();
			_writeHold.ResetWindow();
		}
	}

	private sealed class Histogram
	{
		private readonly long[] _buckets = new long[Bounds.Length + 1];
		private readonly long[] _baseline = new long[Bounds.Length + 1];
		private long _count, _baseCount;
		private double _sum, _baseSum, _max, _windowMax;
		internal void Record(double milliseconds)
		{
			_count++;
			_sum += milliseconds;
			_max = Math.Max(_max, milliseconds);
			_windowMax = Math.Max(_windowMax, milliseconds);
			// Finds the first edge that is not below the value: 0.3 ms exceeds 0.05, 0.1 and 0.2
			// but not 0.5, so it lands in index 3.
			var index = 0;
			while (index < Bounds.Length && milliseconds > Bounds[index]) index++;
			_buckets[index]++;
		}

		internal (long Count, long Avg, double P95, double P99, double Max) Snapshot(bool window)
		{
			var count = _count - (window ? _baseCount : 0);
			var max = window ? _windowMax : _max;
			double Percentile(double percentile)
			{
				if (count == 0) return 0;
				// Subtracts bucket counts until the rank is used up and reports that bucket's
				// edge, capped at the maximum; with 100 samples, p99 needs rank 99, and the
				// overflow bucket reports the maximum.
				var rank = (long)Math.Ceiling(count * percentile);
				for (var i = 0; i < _buckets.Length; i++) if ((rank -= _buckets[i] - (window ? _baseline[i] : 0)) <= 0)
					return i >= Bounds.Length ? max : Math.Min(Bounds[i], max);
				return max;
			}
			// The average is in microseconds: 12.5 ms over 5 samples gives 12.5 * 1000 / 5 = 2500.
			var avg = count == 0 ? 0 : (long)Math.Round((_sum - (window ? _baseSum : 0)) * 1000 / count);
			return (count, avg, Percentile(0.95), Percentile(0.99), max);
		}

		internal void ResetWindow()
		{
			// Cumulative totals are kept for lifetime snapshots and only the baseline moves; the
			// window maximum has no baseline, so it is zeroed.
			Array.Copy(_buckets, _baseline, _buckets.Length);
			_baseCount = _count;
			_baseSum = _sum;
			_windowMax = 0;
		}
	}
}
