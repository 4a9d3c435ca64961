using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.State
{
    /// <summary>
    /// 包围盒参考点 数据传输对象 / bounding box reference data transfer object
    /// </summary>
    public class BoundingBoxReferenceDto : AuditDto
    {
        /// <summary>
        /// 载荷ID（外键 LoadEntity）
        /// </summary>
        public required string LoadId { get; set; }

        /// <summary>
        /// Point compass direction. A direction vector pointing to the center of the bounding box, defined from the reference point of the AGV. Values from -π to π. Unit: m
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// 边界点y
        /// </summary>
        public double Y { get; set; }

        /// <summary>
        /// 边界点z
        /// </summary>
        public double Z { get; set; }

        /// <summary>
        /// Orientation of the bounding box in vehicle coordinates. Values from 0 to 2π. Unit: rad
        /// </summary>
        public double Theta { get; set; }
    }
}
