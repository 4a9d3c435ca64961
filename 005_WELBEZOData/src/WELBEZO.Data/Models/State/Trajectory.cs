using Common.Service.Models;
using System.ComponentModel.DataAnnotations.Schema;
using Base = WELBEZO.Data.Models.Base;

namespace WELBEZO.Data.Models.State
{
    /// <summary>
    /// 状态轨迹 业务模型
    /// </summary>
    public class Trajectory : SyncModel
    {
        /// <summary>
        /// 边缘状态Id
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public required string EdgeStateId { get; set; }

        /// <summary>
        /// 边缘Id
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public required string EdgeId { get; set; }

        /// <summary>
        /// (opt.) Trajectory degree.
        /// </summary>
        public double Degree { get; set; }

        /// <summary>
        /// (opt.) First value has to be 0, last one has to be 1, sorted ascending. Assumed to be equidistant.
        /// </summary>
        public double[]? KnotVector { get; set; }

        /// <summary>
        /// 控制点列表
        /// </summary>
        public virtual ICollection<ControlPoint> ControlPoints { get; set; } = [];

        /// <summary>
        /// 边缘状态
        /// </summary>
        public virtual EdgeState? EdgeState { get; set; }

        /// <summary>
        /// 边缘
        /// </summary>
        public virtual Base.Edge? Edge { get; set; }
    }
}
