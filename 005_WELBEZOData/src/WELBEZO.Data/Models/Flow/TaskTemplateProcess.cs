using Common.Service.Models;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;

namespace WELBEZO.Data.Models.Flow
{
    /// <summary>
    /// 任务模板-步骤 / task template process
    /// </summary>
    public class TaskTemplateProcess : SyncModel
    {
        /// <summary>
        /// 任务模板编码
        /// </summary>
        public required string TaskTemplateId { get; set; }

        /// <summary>
        /// 节点编码
        /// </summary>
        public string NodeId { get; set; }

        /// <summary>
        /// 边编码
        /// </summary>
        public string EdgeId { get; set; }

        /// <summary>
        /// 编码
        /// </summary>
        public required string Code { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 类型
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// 任务模板
        /// </summary>
        public virtual TaskTemplate TaskTemplate { get; set; }

        /// <summary>
        /// 节点
        /// </summary>
        public virtual Node Node { get; set; }

        /// <summary>
        /// 边
        /// </summary>
        public virtual Edge Edge { get; set; }

        /// <summary>
        /// 任务模板-动作
        /// </summary>
        public virtual List<TaskTemplateAction> TaskTemplateActions { get; set; } = new();
    }
}
