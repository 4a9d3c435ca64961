using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Factsheet
{
    /// <summary>
    /// Maximum array lengths per protocol message field, one row per ProtocolLimits record linked
    /// by ProtocolLimitsId. Each count is an int that defaults to 0, so a value that was never set
    /// cannot be told from a limit of 0. Check how 0 is read before relying on it.
    /// </summary>
    public class MaxArrayLensDto : AuditDto
    {
        /// <summary>
        /// 关联的协议限制 id
        /// </summary>
        public required string ProtocolLimitsId { get; set; }

        /// <summary>
        /// 订单节点中的顶点
        /// </summary>
        public int OrderNodes { get; set; }

        /// <summary>
        /// 订单中的边缘
        /// </summary>
        public int OrderEdges { get; set; }

        /// <summary>
        /// 顶点上的行动
        /// </summary>
        public int NodeActions { get; set; }

        /// <summary>
        /// 边缘上的行动
        /// </summary>
        public int EdgeActions { get; set; }

        /// <summary>
        /// 动作组合中的动作参数
        /// </summary>
        public int ActionsActionsParameters { get; set; }

        /// <summary>
        /// 即时行动
        /// </summary>
        public int InstantActions { get; set; }

        /// <summary>
        /// 边轨迹中的节点 以秒为单位的时间值
        /// </summary>
        public int TrajectoryKnotVector { get; set; }

        /// <summary>
        /// 边缘轨迹中的控制点
        /// </summary>
        public int TrajectoryControlPoints { get; set; }

        /// <summary>
        /// 节点状态顶点的状态
        /// </summary>
        public int StateNodeStates { get; set; }

        /// <summary>
        /// 边缘状态下的顶点
        /// </summary>
        public int StateEdgeStates { get; set; }

        /// <summary>
        /// 载货
        /// </summary>
        public int StateLoads { get; set; }

        /// <summary>
        /// 行动状态中的行动
        /// </summary>
        public int StateActionStates { get; set; }

        /// <summary>
        /// 状态错误
        /// </summary>
        public int StateErrors { get; set; }

        /// <summary>
        /// 状态中的信息
        /// </summary>
        public int StateInformations { get; set; }

        /// <summary>
        ///  错误引用中的错误
        /// </summary>
        public int ErrorErrorReferences { get; set; }

        /// <summary>
        /// 信息。 -› 引用
        /// </summary>
        public int InformationsInfoReferences { get; set; }

        #region 导航属性

        /// <summary>
        /// May be null when the limits record is not loaded; ProtocolLimitsId still holds the link.
        /// </summary>
        public virtual ProtocolLimitsDto? ProtocolLimits { get; set; }

        #endregion
    }
}
