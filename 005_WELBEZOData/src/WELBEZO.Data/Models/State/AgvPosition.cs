using Common.Service.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace WELBEZO.Data.Models.State
{
    /// <summary>
    /// Agv坐标 业务模型
    /// </summary>
    public class AgvPosition : SyncModel
    {
        /// <summary>
        /// 状态Id
        /// </summary>
        [Column(TypeName = "varchar(50)")]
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
        [Column(TypeName = "varchar(50)")]
        public required string MapId { get; set; }

        /// <summary>
        /// 地图描述
        /// </summary>
        [Column(TypeName = "varchar(250)")]
        public string? MapDescription { get; set; }

        /// <summary>
        /// 状态
        /// </summary>
        public virtual State? State { get; set; }
    }
}
