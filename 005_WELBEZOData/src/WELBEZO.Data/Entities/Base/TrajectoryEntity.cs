namespace WELBEZO.Data.Entities.Base
{
    /// <summary> 地图轨迹实体类 </summary>
    public class TrajectoryEntity : Common.Service.Entities.AuditEntity
    {
        /// <summary> 线路编码（对应 EdgeEntity.Code） </summary>
        public required string EdgeId { get; set; }

        /// <summary> NURBS 曲线的度数（p 值，例如 2 或 3） </summary>
        public double Degree { get; set; }

        /// <summary> NURBS 曲线的节点向量 </summary>
        public double[] KnotVector { get; set; } = null!;

        /// <summary> 线路实体 </summary>
        public virtual EdgeEntity Edge { get; set; } = null!;

        /// <summary> 控制点列表 </summary>
        public virtual ICollection<ControlPointEntity> ControlPoints { get; set; } = [];
    }
}
