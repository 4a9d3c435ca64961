/*
 * Answers whether a task-constraint resource is reserved, giving false when constraints are off or
 * the key is blank. Inside a constraint callback it reads cached reservations; otherwise it
 * refreshes constraints before taking the read lock.
 */
namespace WELBEZO.Core.Services
{
    public partial class CoreService
    {
        /// <summary>回调期间只读取缓存；否则先刷新约束再读取。</summary>
        public bool IsTaskConstraintResourceReserved(string group, string resourceKey, string? excludeCarId = null)
        {
            if (!IsTaskConstraintEnabledNoLock() || string.IsNullOrWhiteSpace(resourceKey))
                return false;

            if (DataService.IsTaskConstraintCallback)
                return ReadLock(() => DataService.IsTaskConstraintResourceReservedCachedNoLock(
                    group, resourceKey, excludeCarId));

            DataService.RefreshTaskConstraints();
            return ReadLock(() => DataService.IsTaskConstraintResourceReservedNoLock(
                group, resourceKey, excludeCarId));
        }
    }
}
