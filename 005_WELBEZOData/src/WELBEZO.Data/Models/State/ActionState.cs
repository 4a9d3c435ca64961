using Common.Service.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace WELBEZO.Data.Models.State
{
    /// <summary>
    /// 动作状态 业务模型
    /// </summary>
    public class ActionState : SyncModel
    {
        /// <summary>
        /// 状态Id
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public required string StateId { get; set; }

        /// <summary>
        /// 动作Id
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public required string ActionId { get; set; }

        /// <summary>
        /// 动作类型
        /// </summary>
        [Column(TypeName = "varchar(250)")]
        public string? ActionType { get; set; }

        /// <summary>
        /// 动作描述
        /// </summary>
        [Column(TypeName = "varchar(250)")]
        public string? ActionDescription { get; set; }

        /// <summary>
        /// 动作状态
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public required string ActionStatus { get; set; }

        /// <summary>
        /// 结果描述
        /// </summary>
        [Column(TypeName = "varchar(250)")]
        public string? ResultDescription { get; set; }

        /// <summary>
        /// 状态
        /// </summary>
        public virtual State? State { get; set; }
    }
}
