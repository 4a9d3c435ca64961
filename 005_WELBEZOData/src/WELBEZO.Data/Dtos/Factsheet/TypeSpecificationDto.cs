using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Factsheet
{
    /// <summary>
    /// 类型规格 数据传输对象 / type specification data transfer object
    /// </summary>
    public class TypeSpecificationDto : AuditDto
    {
        /// <summary>
        /// 车辆规格表id
        /// </summary>
        public required string FactsheetId { get; set; }

        /// <summary>
        /// 系列名称
        /// </summary>
        public required string SeriesName { get; set; }

        /// <summary>
        /// 系列描述
        /// </summary>
        public string? SeriesDescription { get; set; }

        /// <summary>
        /// AGV 运动学类型
        /// </summary>
        public required string AgvKinematic { get; set; }

        /// <summary>
        /// AGV 类别
        /// </summary>
        public required string AgvClass { get; set; }

        /// <summary>
        /// 最大载重
        /// </summary>
        public double MaxLoadMass { get; set; }

        /// <summary>
        /// 定位类型
        /// </summary>
        public required string[] LocalizationTypes { get; set; }

        /// <summary>
        /// 导航类型
        /// </summary>
        public required string[] NavigationTypes { get; set; }
    }
}
