using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Base
{
    /// <summary>
    /// 节点位置 数据传输对象 / node position data transfer object
    /// </summary>
    public class NodePositionDto : AuditDto
    {
        /// <summary>
        /// 节点ID
        /// </summary>
        public required string NodeId { get; set; }

        /// <summary>
        /// X 位置
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// Y 位置
        /// </summary>
        public double Y { get; set; }

        /// <summary>
        /// 角度
        /// </summary>
        public double Theta { get; set; }

        /// <summary>
        /// XY方向的偏移量
        /// </summary>
        public double AllowedDeviationXY { get; set; }

        /// <summary>
        /// 角度偏移量
        /// </summary>
        public double AllowedDeviationTheta { get; set; }

        /// <summary>
        /// 地图ID
        /// </summary>
        public required string MapId { get; set; }

        /// <summary>
        /// 地图描述
        /// </summary>
        public string? MapDescription { get; set; }
    }
}
