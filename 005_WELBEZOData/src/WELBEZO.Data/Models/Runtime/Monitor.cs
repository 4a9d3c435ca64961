/*
 * Holds one read-only set of runtime diagnostics: realtime push hub counters, timing defaults,
 * health freshness and remote call statistics. Every property is init-only, so a built record is
 * never changed in place, and a changed copy comes from a with expression.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Channels;

namespace WELBEZO.Data.Models.Runtime;

#region Monitor

public sealed record Monitor
{
    #region Realtime Hub Diagnostics

    public int SubscriberCount { get; init; }

    public int PushQueueCapacity { get; init; }

    public int QueuedFrames { get; init; }

    /// <summary>
    /// Frame and remote tallies are long, while current gauges such as subscribers, queue size and
    /// in-flight calls are int.
    /// </summary>
    public long DroppedFrames { get; init; }

    public long SentFrames { get; init; }

    public long SendFailedFrames { get; init; }

    #endregion

    #region Runtime Defaults

    public int AlarmHoldMilliseconds { get; init; }

    public int DatabaseIntervalMilliseconds { get; init; }

    public int MemoryIntervalMilliseconds { get; init; }

    public int MemoryProbeIntervalMilliseconds { get; init; }

    public int LogHeartbeatIntervalMilliseconds { get; init; }

    #endregion

    #region Runtime Health

    public bool HasFreshHealth { get; init; }

    public long HealthAgeMs { get; init; }

    #endregion

    #region Remote Execution Diagnostics

    public long RemoteSuccessCount { get; init; }

    public long RemoteTimeoutCount { get; init; }

    public long RemoteRejectCount { get; init; }

    public long RemoteFailureCount { get; init; }

    public long RemoteSaturationRejectCount { get; init; }

    public long RemoteSubmittedCount { get; init; }

    public long RemoteCoalescedCount { get; init; }

    public long RemoteBatchSubmittedCount { get; init; }

    public int RemoteInflightCount { get; init; }

    public int RemoteMaxConcurrentRequests { get; init; }

    /// <summary>
    /// Text properties start as empty strings rather than null, so a record built without them
    /// still reads as non-null; the four below do the same.
    /// </summary>
    public string RemoteLastSuccessOperation { get; init; } = string.Empty;

    public string RemoteLastSuccessAt { get; init; } = string.Empty;

    public string RemoteLastFailureOperation { get; init; } = string.Empty;

    public string RemoteLastFailureAt { get; init; } = string.Empty;

    public string RemoteLastFailureMessage { get; init; } = string.Empty;

    #endregion

}

#endregion
