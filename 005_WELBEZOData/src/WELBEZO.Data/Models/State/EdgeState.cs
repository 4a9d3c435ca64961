using Common.Service.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace WELBEZO.Data.Models.State
{
    /// <summary>
    /// 边缘状态 业务模型
    /// </summary>
    public class EdgeState : SyncModel
    {
        /// <summary>
        /// 状态Id
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public required string StateId { get; set; }

        /// <summary>
        /// 边缘Id
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public required string EdgeId { get; set; }

        /// <summary>
        /// 边缘序列ID
        /// </summary>
        public int SequenceId { get; set; }

        /// <summary>
        /// 边缘描述
        /// </summary>
        [Column(TypeName = "varchar(250)")]
        public string? EdgeDescription { get; set; }

        /// <summary>
        /// 边缘释放状态
        /// </summary>
        public bool Released { get; set; }

        /// <summary>
        /// 状态
        /// </summary>
        public virtual State? State { get; set; }

        /// <summary>
        /// 轨迹
        /// </summary>
        public virtual Trajectory? Trajectory { get; set; }
    }
}
