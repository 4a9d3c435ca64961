using Common.Service.Entities;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Data;

namespace WELBEZO.Data.Entities.Flow
{
    /// <summary>
    /// 任务模板-参数实体 / task template parameter entity
    /// </summary>
    public class TaskTemplateParameterEntity : AuditEntity
    {
        /// <summary>
        /// 动作编码
        /// </summary>
        public required string ActionId { get; set; }

        /// <summary>
        /// 参数键
        /// </summary>
        public required string Key { get; set; }

        /// <summary>
        /// 参数值
        /// </summary>
        public string? Value { get; set; }

        /// <summary>
        /// 任务模板-动作
        /// </summary>
        public virtual TaskTemplateActionEntity? TaskTemplateAction { get; set; }
    }
}
