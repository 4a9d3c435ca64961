using Common.Service.Models;
using WELBEZO.Data.Models.Data;

namespace WELBEZO.Data.Models.Instant
{
    /// <summary>
    /// 车辆即时-动作 / car instant action
    /// </summary>
    public class CarInstantAction : SyncModel
    {
        /// <summary>
        /// 车辆编码
        /// </summary>
        public required string CarId { get; set; }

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
        /// 状态【INITIALIZED, RUNNING, PAUSED, FINISHED】
        /// </summary>
        public required string State { get; set; }

        /// <summary>
        /// 开始时间
        /// </summary>
        public DateTime? StartTime { get; set; }

        /// <summary>
        /// 结束时间
        /// </summary>
        public DateTime? EndTime { get; set; }

        /// <summary>
        /// 车辆
        /// </summary>
        public virtual Car Car { get; set; }

        /// <summary>
        /// 动作即时-参数
        /// </summary>
        public virtual List<CarInstantParameter> CarInstantParameters { get; set; } = new();
    }
}
