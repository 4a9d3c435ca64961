/*
 * Root of the factsheet data for one car, found through CarId, with the manufacturer and serial
 * number. It has one optional navigation for each section: type, physical parameters, protocol
 * limits and features, geometry, load and localization. Each section entity carries a FactsheetId
 * pointing back to this root.
 */
using Common.Service.Entities;
using WELBEZO.Data.Entities.Data;

namespace WELBEZO.Data.Entities.Factsheet
{

    public class FactsheetEntity : AuditEntity
    {
        /// <summary>
        /// 车Id
        /// </summary>
        public required string CarId { get; set; }

        /// <summary>
        /// AGV制造商
        /// </summary>
        public required string Manufacturer { get; set; }

        /// <summary>
        /// AGV序列号
        /// </summary>
        public  required string SerialNumber { get; set; }

        //Navigation properties:
        public virtual CarEntity? Car { get; set; }

        /// <summary>
        /// Every navigation below is nullable, so callers must handle a section that was not loaded
        /// or does not exist.
        /// </summary>
        public virtual TypeSpecificationEntity? TypeSpecification { get; set; }

        public virtual PhysicalParametersEntity? PhysicalParameters { get; set; }

        public virtual ProtocolLimitsEntity? ProtocolLimits { get; set; }

        public virtual ProtocolFeaturesEntity? ProtocolFeatures { get; set; }

        public virtual AgvGeometryEntity? AgvGeometry { get; set; }

        public virtual LoadSpecificationEntity? LoadSpecification { get; set; }

        public virtual LocalizationParametersEntity? LocalizationParameters { get; set; }
    }
}
