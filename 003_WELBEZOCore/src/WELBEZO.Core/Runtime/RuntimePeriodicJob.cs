/*
 * Immutable settings for one periodic job: a delegate that takes a cancellation token, plus
 * identity, kind, keys, a criticality flag and millisecond timings.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace WELBEZO.Core.Runtime;

public sealed class RuntimePeriodicJob
{
    /// <summary>
    /// Id, Name and ExecuteAsync are required, so an object initializer that omits any of them
    /// fails to compile, while unset timings default to 0 and keys to null.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required Func<CancellationToken, Task> ExecuteAsync { get; init; }
    public RuntimeJobKind Kind { get; init; }
    public string? ShardKey { get; init; }
    public string? IsolationKey { get; init; }
    public bool IsCritical { get; init; }
    public int DueMilliseconds { get; init; }
    public int FirstRunOffsetMilliseconds { get; init; }
    public int TimeoutMilliseconds { get; init; }
}
