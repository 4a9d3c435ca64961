using Common.Service.Entities;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Data;

namespace WELBEZO.Data.Entities.Flow
{
    /// <summary>
    /// 任务模板-步骤实体 / task template process entity
    /// </summary>
    public class TaskTemplateProcessEntity : AuditEntity
    {
        /// <summary>
        /// 任务模板编码
        /// </summary>
        public required string TaskTemplateId { get; set; }

        /// <summary>
        /// 节点编码
        /// </summary>
        public string? NodeId { get; set; }

        /// <summary>
        /// 边编码
        /// </summary>
        public string? EdgeId { get; set; }

        /// <summary>
        /// 编码
        /// </summary>
        public required string Code { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// 类型
        /// </summary>
        public string? Type { get; set; }

        /// <summary>
        /// 任务模板
        /// </summary>
        public virtual TaskTemplateEntity TaskTemplate { get; set; } = null!;

        /// <summary>
        /// 节点
        /// </summary>
        public virtual NodeEntity? Node { get; set; }

        /// <summary>
        /// 边
        /// </summary>
        public virtual EdgeEntity? Edge { get; set; }

        /// <summary>
        /// 任务模板-动作
        /// </summary>
        public virtual ICollection<TaskTemplateActionEntity> TaskTemplateActions { get; set; } = [];
    }
}
