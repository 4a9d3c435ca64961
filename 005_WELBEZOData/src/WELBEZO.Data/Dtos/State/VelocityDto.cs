using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.State
{
    /// <summary>
    /// 速度 数据传输对象 / velocity data transfer object
    /// </summary>
    public class VelocityDto : AuditDto
    {
        /// <summary>
        /// 状态ID（外键 StateEntity）
        /// </summary>
        public required string StateId { get; set; }

        /// <summary>
        /// X方向速度[m/s]
        /// </summary>
        public double Vx { get; set; }

        /// <summary>
        /// Y方向速度[m/s]
        /// </summary>
        public double Vy { get; set; }

        /// <summary>
        /// 角速度（Z轴）[rad/s]
        /// </summary>
        public double Omega { get; set; }
    }
}
