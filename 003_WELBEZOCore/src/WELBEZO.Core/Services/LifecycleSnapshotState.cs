namespace WELBEZO.Core.Services;

/// <summary>
///     生命周期阶段快照记录（<see cref="LifecycleContext.Phase" />、<see cref="LifecycleValue.State" />）。
/// </summary>
public sealed record LifecycleContext(
    string Phase,
    Data.CarReadView? Car,
    Data.TaskInstanceReadView? Task);

/// <summary>
///     生命周期阶段快照值对象。
/// </summary>
public sealed record LifecycleValue(
    string? Id,
    string? State,
    DateTime? Start,
    DateTime? End,
    string? Remark,
    string? Extend);
