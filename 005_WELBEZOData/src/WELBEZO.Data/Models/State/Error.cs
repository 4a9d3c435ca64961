using Common.Service.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace WELBEZO.Data.Models.State
{
    /// <summary>
    /// 错误 业务模型
    /// </summary>
    public class Error : SyncModel
    {
        /// <summary>
        /// 状态Id
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public required string StateId { get; set; }

        /// <summary>
        /// 错误类型
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public required string ErrorType { get; set; }

        /// <summary>
        /// 详细描述
        /// </summary>
        [Column(TypeName = "varchar(250)")]
        public string? ErrorDescription { get; set; }

        /// <summary>
        /// 级别
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public required string ErrorLevel { get; set; }

        /// <summary>
        /// 错误参考对象列表
        /// </summary>
        public virtual ICollection<ErrorReference> ErrorReferences { get; set; } = [];

        /// <summary>
        /// 状态
        /// </summary>
        public virtual State? State { get; set; }
    }
}
