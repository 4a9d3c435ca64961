using Common.Service.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace WELBEZO.Data.Models.State
{
    /// <summary>
    /// 错误参考 业务模型
    /// </summary>
    public class ErrorReference : SyncModel
    {
        /// <summary>
        /// 错误Id
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public required string ErrorId { get; set; }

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
        /// 错误
        /// </summary>
        public virtual Error? Error { get; set; }
    }
}
