namespace WELBEZO.Boot.Runtime;

/// <summary>
/// 运行时自动调优计划：按车辆规模推导命令队列容量 / Runtime auto-tune plan: command queue sizes derived from the fleet size.
/// </summary>
public sealed class RuntimeAutoTunePlan
{
    /// <summary> 计划所依据的车辆数 / Number of cars the plan was built for </summary>
    public int CarCount { get; init; }

    /// <summary> 全局命令队列容量 / Global command queue capacity </summary>
    public int CommandQueueCapacity { get; init; }

    /// <summary> 单车命令邮箱容量 / Per-car command mailbox capacity </summary>
    public int ActorMailboxCapacity { get; init; }
}
