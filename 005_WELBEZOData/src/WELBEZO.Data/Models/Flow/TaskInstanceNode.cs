using Common.Service.Models;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;

namespace WELBEZO.Data.Models.Flow
{
    /// <summary>
    /// 任务即时-节点 / task instance node
    /// </summary>
    public class TaskInstanceNode : SyncModel
    {
        /// <summary>
        /// 任务编码
        /// </summary>
        public required string TaskInstanceId { get; set; }

        /// <summary>
        /// 节点编码
        /// </summary>
        public required string NodeId { get; set; }

        /// <summary>
        /// 任务即时
        /// </summary>
        public virtual TaskInstance TaskInstance { get; set; }

        /// <summary>
        /// 节点
        /// </summary>
        public virtual Node Node { get; set; }
    }
}
