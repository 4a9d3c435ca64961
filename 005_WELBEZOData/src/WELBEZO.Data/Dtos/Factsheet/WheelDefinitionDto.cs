using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Factsheet
{
    /// <summary>
    /// 车轮定义 数据传输对象 / wheel definition data transfer object
    /// </summary>
    public class WheelDefinitionDto : AuditDto
    {
        /// <summary>
        /// 关联的 AGV 详情 id
        /// </summary>
        public required string AgvGeometryId { get; set; }

        /// <summary>
        /// 类型
        /// </summary>
        public required string Type { get; set; }

        /// <summary>
        /// True: actively driven wheel. False: not actively driven wheel.
        /// </summary>
        public bool IsActiveDriven { get; set; }

        /// <summary>
        /// True: actively steered wheel (the orientation of the wheel can be explicitly set and is not an implicit result of the robot movement). False: not actively steered wheel.
        /// </summary>
        public bool IsActiveSteered { get; set; }

        /// <summary>
        /// Diameter of the wheel. Unit: m Range: (0.0, ∞)
        /// </summary>
        public double Diameter { get; set; }

        /// <summary>
        /// width Unit: m Range: (0.0, ∞)
        /// </summary>
        public double Width { get; set; }

        /// <summary>
        /// Horizontal displacement of the center of the wheel, measured from the wheels rotation axis. 0, if centered. Unit: m Range: (-∞, ∞)
        /// </summary>
        public double CenterDisplacement { get; set; }

        /// <summary>
        /// Wheel constraints, e.g. min/max load.
        /// </summary>
        public string? Constraints { get; set; }
    }
}
