using Common.Service.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace WELBEZO.Data.Models.State
{
    /// <summary>
    /// 安全状态 业务模型
    /// </summary>
    public class SafetyState : SyncModel
    {
        /// <summary>
        /// 状态Id
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public required string StateId { get; set; }

        /// <summary>
        /// 急停状态
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public required string EStop { get; set; }

        /// <summary>
        /// 输入字段违规
        /// </summary>
        public bool FieldViolation { get; set; }

        /// <summary>
        /// 状态
        /// </summary>
        public virtual State? State { get; set; }
    }
}
