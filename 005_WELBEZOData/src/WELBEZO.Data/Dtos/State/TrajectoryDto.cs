using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.State
{
    /// <summary>
    /// 轨迹 数据传输对象 / trajectory data transfer object
    /// </summary>
    public class TrajectoryDto : AuditDto
    {
        /// <summary>
        /// 边状态ID（外键 EdgeStateEntity）
        /// </summary>
        public required string EdgeStateId { get; set; }

        /// <summary>
        /// 边ID
        /// </summary>
        public required string EdgeId { get; set; }

        /// <summary>
        /// 阶数
        /// </summary>
        public double Degree { get; set; }

        /// <summary>
        /// 节点向量
        /// </summary>
        public double[]? KnotVector { get; set; }
    }
}
