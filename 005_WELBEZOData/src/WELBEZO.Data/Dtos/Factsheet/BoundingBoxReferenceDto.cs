using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Factsheet
{
    /// <summary>
    /// Bounding-box reference pose of one load set. LoadSet may be null; LoadSetId alone carries
    /// the link.
    /// </summary>
    public class BoundingBoxReferenceDto : AuditDto
    {
        /// <summary>
        /// 负载集的唯一标识
        /// </summary>
        public required string LoadSetId { get; set; }

        /// <summary>
        /// 边界框引用 x 坐标
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// 边界框引用 y 坐标
        /// </summary>
        public double Y { get; set; }

        /// <summary>
        /// 边界框引用 z 坐标
        /// </summary>
        public double Z { get; set; }

        /// <summary>
        /// 边界框引用 theta 值
        /// </summary>
        public double Theta { get; set; }

        #region 导航属性

        public virtual LoadSetDto? LoadSet { get; set; }

        #endregion
    }
}
