using Common.Service.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace WELBEZO.Data.Models.State
{
    /// <summary>
    /// 边界点的边界框状态参考 业务模型
    /// </summary>
    public class BoundingBoxReference : SyncModel
    {
        /// <summary>
        /// 载货Id
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public required string LoadId { get; set; }

        /// <summary>
        /// 边界点x
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// 边界点y
        /// </summary>
        public double Y { get; set; }

        /// <summary>
        /// 边界点z
        /// </summary>
        public double Z { get; set; }

        /// <summary>
        /// 边界框与地图X轴的夹角[0, 2π) rad
        /// </summary>
        public double Theta { get; set; }

        /// <summary>
        /// 载货状态
        /// </summary>
        public virtual Load? Load { get; set; }
    }
}
