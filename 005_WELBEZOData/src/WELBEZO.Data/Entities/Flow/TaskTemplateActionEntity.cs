using Common.Service.Entities;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Data;

namespace WELBEZO.Data.Entities.Flow
{
    /// <summary>
    /// 任务模板-动作实体 / task template action entity
    /// </summary>
    public class TaskTemplateActionEntity : AuditEntity
    {
        /// <summary>
        /// 任务模板步骤编码
        /// </summary>
        public required string TaskTemplateProcessId { get; set; }

        /// <summary>
        /// 动作类型
        /// </summary>
        public required string ActionType { get; set; }

        /// <summary>
        /// 动作描述
        /// </summary>
        public string? ActionDescription { get; set; }

        /// <summary>
        /// 阻塞类型【NONE, HARD】
        /// </summary>
        public required string BlockingType { get; set; }

        /// <summary>
        /// 任务模板-步骤
        /// </summary>
        public virtual TaskTemplateProcessEntity TaskTemplateProcess { get; set; } = null!;

        /// <summary>
        /// 任务模板-参数
        /// </summary>
        public virtual ICollection<TaskTemplateParameterEntity> TaskTemplateParameters { get; set; } = [];
    }
}
