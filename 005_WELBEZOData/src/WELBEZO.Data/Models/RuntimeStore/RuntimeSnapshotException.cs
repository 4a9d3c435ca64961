/*
 * Defines a sealed exception for runtime snapshot failures; it carries only a message and derives
 * from InvalidOperationException, so callers catching that base type also catch it.
 */
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using WELBEZO.Data.Models.Record;

namespace WELBEZO.Data.Models.RuntimeStore
{
    /// <summary>
    /// 运行态快照异常 / runtime snapshot exception
    /// </summary>
    public sealed class RuntimeSnapshotException : InvalidOperationException
    {
        public RuntimeSnapshotException(string message) : base(message) { }
    }
}
