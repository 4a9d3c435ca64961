using Common.Service.Models;

namespace WELBEZO.Data.Models.Base
{
    /// <summary>
    /// 路线点
    /// </summary>
    public class ControlPoint : SyncModel
    {
        #region 默认字段
        // CarId
        // CarCode
        // MapId
        // MapCode
        // SiteId
        // SiteCode
        // ECode
        // EName
        // EShortName
        // ECodeFullPath
        // ENameFullPath
        // EShortNameFullPath
        // IsEnable
        // IsAllowDelete
        // SortNumber
        #endregion
        #region 新增字段
        // 轨迹ID
        public required string TrajectoryId { get; set; }

        // x 坐标偏移向量 ，单位为米
        public double X { get; set; }

        // y 坐标偏移向量，单位为米
        public double Y { get; set; }

        // 控制点的权重，用于绕原点旋转，权重越大曲线的弧度越大，如果权重为 0.0，该路径为直线
        public double Weight { get; set; }
        #endregion

        #region 导航属性
        /// <summary>
        /// The owning trajectory, matched through TrajectoryId. TrajectoryId is required, so an
        /// object initializer cannot create a control point without one.
        /// </summary>
        public virtual Trajectory Trajectory { get; set; }
        #endregion
    }
}
