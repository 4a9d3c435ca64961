/*
 * Bundles nine long counters and two millisecond maxima into one immutable value whose equality
 * compares every member.
 */
namespace WELBEZO.Core.Services.Routes;

public readonly record struct RoutePlanHealthSnapshot(
    long SlowPlanCount,
    long SlowReadLockCount,
    long BudgetExceededCount,
    long BudgetAbortCount,
    long NoPathCount,
    long OverrideRejectCount,
    long WindowSlowPlanCount,
    long WindowSlowReadLockCount,
    long WindowBudgetExceededCount,
    long MaxPlanMilliseconds,
    long MaxReadLockMilliseconds);
