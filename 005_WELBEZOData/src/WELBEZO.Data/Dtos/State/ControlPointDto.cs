using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.State
{
    /// <summary>
    /// 控制点 数据传输对象 / control point data transfer object
    /// </summary>
    public class ControlPointDto : AuditDto
    {
        /// <summary>
        /// 轨迹ID（外键 TrajectoryEntity）
        /// </summary>
        public required string TrajectoryId { get; set; }

        /// <summary>
        /// 控制点 x
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// 控制点 y
        /// </summary>
        public double Y { get; set; }

        /// <summary>
        /// 权重
        /// </summary>
        public double Weight { get; set; }
    }
}
