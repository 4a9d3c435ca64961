/*
 * Describes a factsheet's load handling: the vehicle's load positions plus its named load sets,
 * each LoadSetDto pointing back here through LoadSpecificationId.
 */
using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Factsheet
{
    public class LoadSpecificationDto : AuditDto
    {
        /// <summary>
        /// 车辆规格表id
        /// </summary>
        public required string FactsheetId { get; set; }

        /// <summary>
        /// 车载所有位置列表
        /// </summary>
        public string[] LoadPositions { get; set; }

        #region 导航属性

        public virtual FactsheetDto? Factsheet { get; set; }

        /// <summary>
        /// Starts as an empty list, so a specification with no load sets has zero items instead of
        /// null.
        /// </summary>
        public virtual ICollection<LoadSetDto> LoadSets { get; set; } = new List<LoadSetDto>();

        #endregion
    }
}
