using Common.Service.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace WELBEZO.Data.Models.State
{
    /// <summary>
    /// InfoReference 业务模型
    /// </summary>
    public class InfoReference : SyncModel
    {
        /// <summary>
        /// 信息Id
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public required string InfoId { get; set; }

        /// <summary>
        /// 参考键
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public required string ReferenceKey { get; set; }

        /// <summary>
        /// 参考值
        /// </summary>
        [Column(TypeName = "varchar(250)")]
        public string? ReferenceValue { get; set; }

        /// <summary>
        /// 信息
        /// </summary>
        public virtual Info? Info { get; set; }
    }
}
