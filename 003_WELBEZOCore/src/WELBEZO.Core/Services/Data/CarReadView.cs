/*
 * Immutable snapshot of one car's position, heading, battery, status flags and current task,
 * process, action and instant IDs with their states.
 */
using WELBEZO.Data;

namespace WELBEZO.Core.Services.Data;

/// <summary>
/// 车辆读取视图。
/// </summary>
public sealed record CarReadView(
    string Id,
    string Code,
    bool Enabled,
    bool Online,
    bool Normal,
    bool Locked,
    string Recovery,
    string State,
    double X,
    double Y,
    double Theta,
    double Battery,
    string NodeId,
    string EdgeId,
    string TaskId,
    string TaskState,
    string ProcessId,
    string ProcessState,
    string ActionId,
    string ActionState,
    string InstantId,
    string InstantState)
{
    /// <summary>
    /// Not a constructor parameter, so it is set only through an object initializer and is 0
    /// otherwise; it still counts in record equality.
    /// </summary>
    public long Version { get; init; }
}
