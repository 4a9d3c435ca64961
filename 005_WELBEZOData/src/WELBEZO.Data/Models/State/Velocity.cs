using Common.Service.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace WELBEZO.Data.Models.State
{
    /// <summary>
    /// 速度 业务模型
    /// </summary>
    public class Velocity : SyncModel
    {
        /// <summary>
        /// 状态Id
        /// </summary>
        [Column(TypeName = "varchar(50)")]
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

        /// <summary>
        /// 状态
        /// </summary>
        public virtual State? State { get; set; }
    }
}
