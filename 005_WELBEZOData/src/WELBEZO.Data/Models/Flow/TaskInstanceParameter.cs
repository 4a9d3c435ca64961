using Common.Service.Models;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;

namespace WELBEZO.Data.Models.Flow
{
    /// <summary>
    /// 任务即时-参数 / task instance parameter
    /// </summary>
    public class TaskInstanceParameter : SyncModel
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
        public string Value { get; set; }

        /// <summary>
        /// 任务即时-动作
        /// </summary>
        public virtual TaskInstanceAction TaskInstanceAction { get; set; }
    }
}
