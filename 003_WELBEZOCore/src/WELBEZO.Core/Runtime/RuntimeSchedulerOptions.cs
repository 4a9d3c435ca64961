namespace WELBEZO.Core.Runtime;

/// <summary>
/// 运行时调度器配置选项。
/// </summary>
public sealed record class RuntimeSchedulerOptions
{
    /// <summary>
    /// 时间轮单格毫秒数。
    /// </summary>
    public int TickMilliseconds { get; init; } = 10;

    /// <summary>
    /// 时间轮格子数量。
    /// </summary>
    public int WheelSize { get; init; } = 4096;

    /// <summary>
    /// 分片数量。
    /// </summary>
    public int ShardCount { get; init; } = 8;

    /// <summary>
    /// 每个分片 worker 数量。
    /// </summary>
    public int WorkerCountPerShard { get; init; } = 2;

    /// <summary>
    /// 每个分片内部有界队列容量。
    /// </summary>
    public int ShardQueueCapacity { get; init; } = 4096;

    /// <summary>
    /// 每个 Tick 每个分片最大调度数。
    /// </summary>
    public int MaxDispatchPerTick { get; init; } = 4096;
    /// <summary>
    /// 每个 Tick 调度预算毫秒数。
    /// </summary>
    public int DispatchBudgetMillisecondsPerTick { get; init; } = 16;
    /// <summary>
    /// 积压退避 Tick 数。
    /// </summary>
    public int OverloadBackoffTicks { get; init; } = 1;
    /// <summary>
    /// 熔断失败阈值。
    /// </summary>
    public int CircuitBreakerFailureThreshold { get; init; } = 3;
    /// <summary>
    /// 熔断持续毫秒数。
    /// </summary>
    public int CircuitBreakerOpenMilliseconds { get; init; } = 1000;
    /// <summary>
    /// 半开成功阈值。
    /// </summary>
    public int CircuitBreakerHalfOpenSuccessThreshold { get; init; } = 2;
    /// <summary>
    /// 每 Tick 命令出队上限。
    /// </summary>
    public int CommandDrainPerTick { get; init; } = 4096;
    /// <summary>
    /// 控制平面命令主队列容量。
    /// </summary>
    public int CommandQueueCapacity { get; init; } = 16384;
    /// <summary>
    /// 控制平面命令溢出队列容量。
    /// </summary>
    public int CommandOverflowQueueCapacity { get; init; } = 65536;
    /// <summary>
    /// 紧急任务通道专属有界队列容量。
    /// </summary>
    public int CriticalShardQueueCapacity { get; init; } = 1024;
    /// <summary>
    /// 熔断状态清理扫描间隔毫秒数。
    /// </summary>
    public int CircuitStateTrimIntervalMilliseconds { get; init; } = 30000;
    /// <summary>
    /// 熔断状态空闲淘汰毫秒数。
    /// </summary>
    public int CircuitStateIdleMilliseconds { get; init; } = 600_000;
    /// <summary>
    /// 每轮清理最大淘汰数量。
    /// </summary>
    public int CircuitStateTrimBatchSize { get; init; } = 256;
    /// <summary>
    /// 每轮清理最大扫描条目数。
    /// </summary>
    public int CircuitStateTrimScanLimit { get; init; } = 2048;
    /// <summary>
    /// 调度器心跳观测周期毫秒数。
    /// </summary>
    public int HeartbeatIntervalMilliseconds { get; init; } = 1000;
    /// <summary>
    /// 正常在线样本数。
    /// </summary>
    public int HeartbeatNormalSampleCount { get; init; } = 1;
    /// <summary>
    /// 停机时，待 Task 的超时时间（毫秒）
    /// </summary>
    public int StopTimeoutMilliseconds { get; init; } = 5 * 1_000;
    /// <summary>
    /// 调度时间偏移直方图最大毫秒数。
    /// </summary>
    public int DispatchLagHistogramMaxMilliseconds { get; init; } = 2000;
}
