using Common.Service.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace WELBEZO.Data.Models.State
{
    /// <summary>
    /// 节点状态 业务模型
    /// </summary>
    public class NodeState : SyncModel
    {
        /// <summary>
        /// 状态Id
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public required string StateId { get; set; }

        /// <summary>
        /// 节点Id
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public required string NodeId { get; set; }

        /// <summary>
        /// 节点序列ID
        /// </summary>
        public int SequenceId { get; set; }

        /// <summary>
        /// 节点描述
        /// </summary>
        [Column(TypeName = "varchar(250)")]
        public string? NodeDescription { get; set; }

        /// <summary>
        /// 节点释放状态
        /// </summary>
        public bool Released { get; set; }

        /// <summary>
        /// 状态
        /// </summary>
        public virtual State? State { get; set; }

        /// <summary>
        /// 节点坐标
        /// </summary>
        public virtual NodePosition? NodePosition { get; set; }
    }
}
