using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.State
{
    /// <summary>
    /// AGV 位置 数据传输对象 / agv position data transfer object
    /// </summary>
    public class AgvPositionDto : AuditDto
    {
        /// <summary>
        /// 状态ID（外键 StateEntity）
        /// </summary>
        public required string StateId { get; set; }

        /// <summary>
        /// 位置初始化
        /// </summary>
        public bool PositionInitialized { get; set; }

        /// <summary>
        /// 位置准确值
        /// </summary>
        public double LocalizationScore { get; set; }

        /// <summary>
        /// 偏差范围
        /// </summary>
        public double DeviationRange { get; set; }

        /// <summary>
        /// X坐标
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// Y坐标
        /// </summary>
        public double Y { get; set; }

        /// <summary>
        /// 方位与地图X轴的夹角[0, 2π) rad
        /// </summary>
        public double Theta { get; set; }

        /// <summary>
        /// 地图ID
        /// </summary>
        public required string MapId { get; set; }

        /// <summary>
        /// 地图描述
        /// </summary>
        public string? MapDescription { get; set; }
    }
}
