using Common.Service.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace WELBEZO.Data.Models.State
{
    /// <summary>
    /// 载货 业务模型
    /// </summary>
    public class Load : SyncModel
    {
        /// <summary>
        /// 状态Id
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public required string StateId { get; set; }

        /// <summary>
        /// 载货Id
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public required string LoadId { get; set; }

        /// <summary>
        /// 载货类型
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public string? LoadType { get; set; }

        /// <summary>
        /// 载货位置
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public string? LoadPosition { get; set; }

        /// <summary>
        /// 载货重量
        /// </summary>
        public double Weight { get; set; }

        /// <summary>
        /// 载货边界框状态参考
        /// </summary>
        public virtual BoundingBoxReference? BoundingBoxReference { get; set; }

        /// <summary>
        /// 载货边界框维度
        /// </summary>
        public virtual LoadDimensions? LoadDimensions { get; set; }

        /// <summary>
        /// 状态
        /// </summary>
        public virtual State? State { get; set; }
    }
}
