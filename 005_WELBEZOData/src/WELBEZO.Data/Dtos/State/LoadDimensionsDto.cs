using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.State
{
    /// <summary>
    /// 载荷尺寸 数据传输对象 / load dimensions data transfer object
    /// </summary>
    public class LoadDimensionsDto : AuditDto
    {
        /// <summary>
        /// 载荷ID（外键 LoadEntity）
        /// </summary>
        public required string LoadId { get; set; }

        /// <summary>
        /// Bounding box of the load. Unit: m
        /// </summary>
        public double Length { get; set; }

        /// <summary>
        /// 载货边界框宽度 [m]
        /// </summary>
        public double Width { get; set; }

        /// <summary>
        /// 载货边界框高度 [m]
        /// </summary>
        public double Height { get; set; }
    }
}
