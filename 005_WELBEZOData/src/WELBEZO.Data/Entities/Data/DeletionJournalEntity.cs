using Common.Service.Entities;

namespace WELBEZO.Data.Entities.Data
{
    /// <summary>
    /// 删除记录实体：记录已删除的任务实例/即时动作编号，避免复用 / deletion journal entity
    /// </summary>
    public class DeletionJournalEntity : AuditEntity
    {
        /// <summary>
        /// 实体类型（T = 任务实例, I = 即时动作）
        /// </summary>
        public required string EntityType { get; set; }

        /// <summary>
        /// 删除键（前缀 + 编号 SHA256 的 base64url）/ deletion key
        /// </summary>
        public required string Key { get; set; }

        /// <summary>
        /// 创建删除记录 / create a journal entry
        /// </summary>
        public static DeletionJournalEntity Create(string key, string entityType) => new() { Key = key, EntityType = entityType };
    }
}
