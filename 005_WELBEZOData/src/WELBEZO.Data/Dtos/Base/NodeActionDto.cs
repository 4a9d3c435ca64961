using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Base
{
    /// <summary>
    /// 节点动作 数据传输对象 / node action data transfer object
    /// </summary>
    public class NodeActionDto : AuditDto
    {
        /// <summary>
        /// 节点ID
        /// </summary>
        public string? NodeId { get; set; }

        /// <summary>
        /// 类型
        /// </summary>
        public required string ActionType { get; set; }

        /// <summary>
        /// 描述
        /// </summary>
        public string? ActionDescription { get; set; }

        /// <summary>
        /// 阻塞类型
        /// </summary>
        public required string BlockingType { get; set; }
    }
}
