using Common.Service.Models;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;

namespace WELBEZO.Data.Models.Flow
{
    /// <summary>
    /// 任务模板-动作 / task template action
    /// </summary>
    public class TaskTemplateAction : SyncModel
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

        /// <summary>
        /// 任务模板-步骤
        /// </summary>
        public virtual TaskTemplateProcess TaskTemplateProcess { get; set; }

        /// <summary>
        /// 任务模板-参数
        /// </summary>
        public virtual List<TaskTemplateParameter> TaskTemplateParameters { get; set; } = new();
    }
}
