using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Factsheet
{
    /// <summary>
    /// 物理参数 数据传输对象 / physical parameters data transfer object
    /// </summary>
    public class PhysicalParametersDto : AuditDto
    {
        /// <summary>
        /// 车辆规格表id
        /// </summary>
        public required string FactsheetId { get; set; }

        /// <summary>
        /// AGV speed properties. Unit: m/s
        /// </summary>
        public double SpeedMin { get; set; }

        /// <summary>
        /// 最大速度
        /// </summary>
        public double SpeedMax { get; set; }

        /// <summary>
        /// Rated maximum acceleration, also considering loads according to factsheet.loadSpecification. Unit: m/s²
        /// </summary>
        public double AccelerationMax { get; set; }

        /// <summary>
        /// Rated maximum deceleration, also considering loads according to factsheet.loadSpecification. Unit: m/s²
        /// </summary>
        public double DecelerationMax { get; set; }

        /// <summary>
        /// The lower limit of the height that the AGV monitors. Values from 0.0 to 5.0. Unit: m
        /// </summary>
        public double HeightMin { get; set; }

        /// <summary>
        /// The upper limit of the height that the AGV monitors. Values from 0.0 to 5.0. Unit: m
        /// </summary>
        public double HeightMax { get; set; }

        /// <summary>
        /// AGV width properties. Unit: m
        /// </summary>
        public double Width { get; set; }

        /// <summary>
        /// AGV length properties. Unit: m
        /// </summary>
        public double Length { get; set; }
    }
}
