/*
 * Holds read and write lock statistics for one window or the whole lifetime: counts, average wait
 * in microseconds, and wait tails in milliseconds.
 */
namespace WELBEZO.Core.Locks;

/// <summary>核心读写锁的并发健康快照，帮助判断热路径争用长短。</summary>
public readonly record struct LockHealthSnapshot(
	long ReadCount,
	long ReadAvgWaitUs,
	double ReadP95WaitMs,
	double ReadP99WaitMs,
	double ReadMaxWaitMs,
	long WriteCount,
	long WriteAvgWaitUs,
	double WriteP95WaitMs,
	double WriteP99WaitMs,
	double WriteMaxWaitMs)
{
	/// <summary>取样窗口长度，单位秒。</summary>
	public double Seconds { get; init; }

	/// <summary>最近窗口完成时间的 Unix 毫秒时间戳；进程仍在第一个窗口中时为零。</summary>
	public long AtUnixMs { get; init; }

	/// <summary>快照自最近完整窗口完成以来的毫秒年龄；进程仍在第一个窗口中时为零。</summary>
	public long AgeMilliseconds { get; init; }

	/// <summary>
	/// Hold times run from acquiring to releasing the outermost scope, in milliseconds.
	/// </summary>
	public double ReadP99HoldMs { get; init; }
	public double ReadMaxHoldMs { get; init; }
	public double WriteP99HoldMs { get; init; }
	public double WriteMaxHoldMs { get; init; }
}
