namespace WELBEZO.Data.Models.Runtime
{
    /// <summary>
    /// 锁对象
    /// </summary>
    public sealed class Lock
    {
        /// <summary>
        /// 是否启用
        /// </summary>
        public bool Enable { get; init; }
        /// <summary>
        /// Shared default with Enable false; init-only properties keep it unchanged.
        /// </summary>
        internal static Lock Empty { get; } = new Lock();
    }
}
