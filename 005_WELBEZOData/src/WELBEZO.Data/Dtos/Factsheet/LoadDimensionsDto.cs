/*
 * Carries the length, width and height of a load set and ties them to their LoadSetDto by
 * LoadSetId; LoadSetDto holds at most one such record through its LoadDimensions property.
 */
using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Factsheet
{
    public class LoadDimensionsDto : AuditDto
    {
        /// <summary>
        /// 负载集的唯一标识
        /// </summary>
        public required string LoadSetId { get; set; }

        /// <summary>
        /// 负载尺寸--长度！
        /// </summary>
        public double Length { get; set; }

        /// <summary>
        /// 负载尺寸--宽度！
        /// </summary>
        public double Width { get; set; }

        /// <summary>
        /// 负载尺寸--高度！
        /// </summary>
        public double Height { get; set; }

        #region 导航属性

        /// <summary>
        /// This back-reference is optional, but LoadSetId stays required even when it is null.
        /// </summary>
        public virtual LoadSetDto? LoadSet { get; set; }

        #endregion
    }
}
