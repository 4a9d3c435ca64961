using Common.Service.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace WELBEZO.Data.Models.State
{
    /// <summary>
    /// One control point of a trajectory, tied to it by TrajectoryId; X, Y and Weight are its only
    /// values, with nothing here fixing its order.
    /// </summary>
    public class ControlPoint : SyncModel
    {
        /// <summary>
        /// 状态轨迹Id
        /// </summary>
        [Column(TypeName = "varchar(50)")]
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

        /// <summary>
        /// 状态轨迹
        /// </summary>
        public virtual Trajectory? Trajectory { get; set; }
    }
}
