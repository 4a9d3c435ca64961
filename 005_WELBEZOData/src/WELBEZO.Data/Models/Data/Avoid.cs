using Common.Service.Models;
using WELBEZO.Data.Models.Base;

namespace WELBEZO.Data.Models.Data
{
    /// <summary>
    /// 避让点 / avoid
    /// </summary>
    public class Avoid : SyncModel
    {
        /// <summary>
        /// 节点ID
        /// </summary>
        public string NodeId { get; set; }

        /// <summary>
        /// 编码
        /// </summary>
        public required string Code { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 状态 / state
        /// </summary>
        public required string State { get; set; }

        /// <summary>
        /// 节点
        /// </summary>
        public virtual Node Node { get; set; }

        /// <summary>
        /// 车辆避让
        /// </summary>
        public virtual List<CarAvoid> CarAvoids { get; set; } = new();
    }
}
