using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.State
{
    /// <summary>
    /// 节点状态 数据传输对象 / node state data transfer object
    /// </summary>
    public class NodeStateDto : AuditDto
    {
        /// <summary>
        /// 状态ID（外键 StateEntity）
        /// </summary>
        public required string StateId { get; set; }

        /// <summary>
        /// 节点Id
        /// </summary>
        public required string NodeId { get; set; }

        /// <summary>
        /// 节点序列ID
        /// </summary>
        public int SequenceId { get; set; }

        /// <summary>
        /// 节点描述
        /// </summary>
        public string? NodeDescription { get; set; }

        /// <summary>
        /// 节点释放状态
        /// </summary>
        public bool Released { get; set; }
    }
}
