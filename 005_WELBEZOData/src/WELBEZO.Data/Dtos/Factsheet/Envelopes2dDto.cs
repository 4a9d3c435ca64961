using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Factsheet
{
    /// <summary>
    /// 2D outline belonging to one AgvGeometryDto through AgvGeometryId.
    /// </summary>
    public class Envelopes2dDto : AuditDto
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
        /// 可选数据集合
        /// </summary>
        public string Description { get; set; }

        #region 导航属性

        public virtual AgvGeometryDto? AgvGeometry { get; set; }

        /// <summary>
        /// Starts as an empty list, so points can be added without a null check.
        /// </summary>
        public virtual ICollection<PolygonPointDto> PolygonPoints { get; set; } = new List<PolygonPointDto>();

        #endregion
    }
}
