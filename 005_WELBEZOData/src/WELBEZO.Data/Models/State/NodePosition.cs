using Common.Service.Models;
using System.ComponentModel.DataAnnotations.Schema;
using Base = WELBEZO.Data.Models.Base;

namespace WELBEZO.Data.Models.State
{
    /// <summary>
    /// 节点坐标 业务模型
    /// </summary>
    public class NodePosition : SyncModel
    {
        /// <summary>
        /// 节点状态Id
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public required string NodeStateId { get; set; }

        /// <summary>
        /// 节点Id
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public required string NodeId { get; set; }

        /// <summary>
        /// X坐标
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// Y坐标
        /// </summary>
        public double Y { get; set; }

        /// <summary>
        /// 方位角与地图X轴的夹角[0, 2π) rad
        /// </summary>
        public double Theta { get; set; }
        /// <summary>
        /// XY平面上的允许偏差
        /// </summary>
        public double AllowedDeviationXY { get; set; }

        /// <summary>
        /// 方位角的允许偏差
        /// </summary>
        public double AllowedDeviationTheta { get; set; }

        /// <summary>
        /// 地图ID
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public required string MapId { get; set; }

        /// <summary>
        /// 地图描述
        /// </summary>
        [Column(TypeName = "varchar(250)")]
        public string? MapDescription { get; set; }

        /// <summary>
        /// 节点状态
        /// </summary>
        public virtual NodeState? NodeState { get; set; }

        /// <summary>
        /// 节点
        /// </summary>
        public virtual Base.Node? Node { get; set; }
    }
}
