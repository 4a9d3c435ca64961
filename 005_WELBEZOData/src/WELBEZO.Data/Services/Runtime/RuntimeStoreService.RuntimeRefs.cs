using System.Collections.Generic;
using WELBEZO.Data.Services.Runtime.Interfaces;

namespace WELBEZO.Data.Services.Runtime
{
    public sealed partial class RuntimeStoreService : IRuntimeStoreService, IResourceStateStoreService
    {
        /// <summary>
        /// 已复核通过的引用存在性快照。
        /// <para>
        /// ref_* 宽松列只是自由字符串集合，加载时不能把真实引用 ID 原样放进 Dictionary 作为 Key。
        /// 因为重复、空白或 DBNull 会让 Dictionary.ToDictionary 直接失败。
        /// </para>
        /// </summary>
        private sealed record RuntimeRefs(
            IReadOnlySet<string> NodeIds,
            IReadOnlySet<string> EdgeIds,
            IReadOnlySet<string> CarIds,
            IReadOnlySet<string> CarTypeIds,
            IReadOnlySet<string> TaskTemplateIds,
            IReadOnlySet<string> TaskInstanceIds);
    }
}
