/*
 * Holds localization parameters attached to one factsheet, with optional navigation to that
 * factsheet.
 */
using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Factsheet
{
    public class LocalizationParametersDto : AuditDto
    {
        /// <summary>
        /// Required, so every object initializer must set this link.
        /// </summary>
        public required string FactsheetId { get; set; }

        /// <summary>
        /// 定位方法的详细说明
        /// </summary>
        public string? Description { get; set; }

        #region 导航属性

        public virtual FactsheetDto? Factsheet { get; set; }

        #endregion
    }
}
