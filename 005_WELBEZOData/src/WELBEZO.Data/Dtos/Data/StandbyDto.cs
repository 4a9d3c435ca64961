using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Data
{
    /// <summary>
    /// 待命点 数据传输对象 / standby data transfer object
    /// </summary>
    public class StandbyDto : AuditDto
    {
        /// <summary>
        /// 节点ID
        /// </summary>
        public string NodeId { get; set; }

        /// <summary>
        /// 编码
        /// </summary>
        public required string Code { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 状态 / state
        /// </summary>
        public required string State { get; set; }

        /// <summary>
        /// 节点编码
        /// </summary>
        public string? NodeCode { get; set; }
    }
}
