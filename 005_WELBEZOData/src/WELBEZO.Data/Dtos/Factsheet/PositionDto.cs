using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Factsheet
{
    /// <summary>
    /// 车轮位置 数据传输对象 / position data transfer object
    /// </summary>
    public class PositionDto : AuditDto
    {
        /// <summary>
        /// 车轮定义ID
        /// </summary>
        public required string WheelDefinitionId { get; set; }

        /// <summary>
        /// x Unit: m Range: (-∞, ∞)
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// y Unit: m Range: (-∞, ∞)
        /// </summary>
        public double Y { get; set; }

        /// <summary>
        /// Orientation of robot on current node. Unit: rad Range: (-∞, ∞)
        /// </summary>
        public double Theta { get; set; }
    }
}
