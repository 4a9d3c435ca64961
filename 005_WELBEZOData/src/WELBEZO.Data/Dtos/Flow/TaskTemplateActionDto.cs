using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Flow
{
    /// <summary>
    /// 任务模板-动作
    /// </summary>
    public class TaskTemplateActionDto : AuditDto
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
        public string ActionDescription { get; set; }

        /// <summary>
        /// 阻塞类型【NONE, HARD】
        /// </summary>
        public required string BlockingType { get; set; }

        #region 关联属性

        /// <summary>
        /// 任务模板步骤编码
        /// </summary>
        public string TaskTemplateProcessCode { get; set; }

        #endregion
    }
}
