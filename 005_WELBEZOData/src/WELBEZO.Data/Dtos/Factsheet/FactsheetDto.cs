using Common.Service.Dtos;
using WELBEZO.Data.Dtos.Data;

namespace WELBEZO.Data.Dtos.Factsheet
{
    /// <summary>
    /// Factsheet of one car, linked by CarId; Manufacturer together with SerialNumber identify the
    /// AGV. Every section below is nullable, so a factsheet can exist with none of its sections
    /// loaded or filled, and readers must check each one for null.
    /// </summary>
    public class FactsheetDto : AuditDto
    {
        /// <summary>
        /// 车辆id
        /// </summary>
        public required string CarId { get; set; }

        /// <summary>
        /// AGV制造商抽象名称
        /// </summary>
        public required string Manufacturer { get; set; }

        /// <summary>
        /// AGV序列号，在制造商范围内唯一
        /// </summary>
        public required string SerialNumber { get; set; }

        #region 导航属性

        /// <summary>
        /// 车辆信息（属性）
        /// </summary>
        public virtual CarDto? Car { get; set; }

        /// <summary>
        /// 车辆类型概要
        /// </summary>
        public virtual TypeSpecificationDto? TypeSpecification { get; set; }

        /// <summary>
        /// AGV身体特性
        /// </summary>
        public virtual PhysicalParametersDto? PhysicalParameters { get; set; }

        /// <summary>
        /// AGV协议限制
        /// </summary>
        public virtual ProtocolLimitsDto? ProtocolLimits { get; set; }

        /// <summary>
        /// AGV支持指令
        /// </summary>
        public virtual ProtocolFeaturesDto? ProtocolFeatures { get; set; }

        /// <summary>
        /// AGV几何参数
        /// </summary>
        public virtual AgvGeometryDto? AgvGeometry { get; set; }

        /// <summary>
        /// 负载集详细说明
        /// </summary>
        public virtual LoadSpecificationDto? LoadSpecification { get; set; }

        /// <summary>
        /// 定位详细说明
        /// </summary>
        public virtual LocalizationParametersDto? LocalizationParameters { get; set; }

        #endregion
    }
}
