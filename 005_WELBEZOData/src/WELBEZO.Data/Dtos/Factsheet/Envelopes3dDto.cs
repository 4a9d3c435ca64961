using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Factsheet
{
    /// <summary>
    /// 3D outline of one AGV geometry. Data and Url are both nullable, and nothing here requires
    /// either one to be set.
    /// </summary>
    public class Envelopes3dDto : AuditDto
    {
        /// <summary>
        /// 关联的 AGV 详情 id
        /// </summary>
        public required string AgvGeometryId { get; set; }

        /// <summary>
        /// FootPrint 或 Envelope
        /// </summary>
        public required string Set { get; set; }

        /// <summary>
        /// STL文件数据格式
        /// </summary>
        public required string Format { get; set; }

        /// <summary>
        /// 数据信息
        /// </summary>
        public string? Data { get; set; }

        /// <summary>
        /// 数据文件路径
        /// </summary>
        public string? Url { get; set; }

        /// <summary>
        /// 可选数据集合
        /// </summary>
        public string? Description { get; set; }

        #region 导航属性

        public virtual AgvGeometryDto? AgvGeometry { get; set; }

        #endregion
    }
}
