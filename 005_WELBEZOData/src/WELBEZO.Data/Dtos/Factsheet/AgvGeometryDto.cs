/*
 * Holds one vehicle's geometry under a factsheet, linked by FactsheetId, and groups the wheel
 * definitions and the 2D and 3D envelopes as child collections.
 */
using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Factsheet
{
    public class AgvGeometryDto: AuditDto
    {
        public required string FactsheetId { get; set; }

        #region 导航属性

        public virtual FactsheetDto? Factsheet { get; set; }

        /// <summary>
        /// These collections start as empty lists rather than null, so callers can add items
        /// without a null check.
        /// </summary>
        public virtual ICollection<WheelDefinitionDto> WheelDefinitions { get; set; } = new List<WheelDefinitionDto>();

        public virtual ICollection<Envelopes2dDto> Envelopes2ds { get; set; } = new List<Envelopes2dDto>();

        public virtual ICollection<Envelopes3dDto> Envelopes3ds { get; set; } = new List<Envelopes3dDto>();

        #endregion
    }
}
