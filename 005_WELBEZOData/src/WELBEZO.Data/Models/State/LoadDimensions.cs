using Common.Service.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace WELBEZO.Data.Models.State
{
    /// <summary>
    /// 载货边界框维度 业务模型
    /// </summary>
    public class LoadDimensions : SyncModel
    {
        /// <summary>
        /// 载货Id
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public required string LoadId { get; set; }

        /// <summary>
        /// 载货边界框长度 [m]
        /// </summary>
        public double Length { get; set; }

        /// <summary>
        /// 载货边界框宽度 [m]
        /// </summary>
        public double Width { get; set; }

        /// <summary>
        /// 载货边界框高度 [m]
        /// </summary>
        public double Height { get; set; }

        /// <summary>
        /// 载货
        /// </summary>
        public virtual Load? Load { get; set; }
    }
}
