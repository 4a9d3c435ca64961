using Common.Service.Models;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;

namespace WELBEZO.Data.Models.Flow
{
    /// <summary>
    /// 任务即时-边 / task instance edge
    /// </summary>
    public class TaskInstanceEdge : SyncModel
    {
        /// <summary>
        /// 任务编码
        /// </summary>
        public required string TaskInstanceId { get; set; }

        /// <summary>
        /// 节点编码
        /// </summary>
        public required string EdgeId { get; set; }

        /// <summary>
        /// 任务即时
        /// </summary>
        public virtual TaskInstance TaskInstance { get; set; }

        /// <summary>
        /// 边
        /// </summary>
        public virtual Edge Edge { get; set; }
    }
}
