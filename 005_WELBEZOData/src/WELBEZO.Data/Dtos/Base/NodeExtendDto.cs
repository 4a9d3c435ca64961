using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Base
{
    /// <summary>
    /// 节点扩展 数据传输对象 / node extend data transfer object
    /// </summary>
    public class NodeExtendDto : AuditDto
    {
        /// <summary>
        /// 节点ID
        /// </summary>
        public string? NodeId { get; set; }

        /// <summary>
        /// 属性键
        /// </summary>
        public required string Key { get; set; }

        /// <summary>
        /// 属性值
        /// </summary>
        public string? Value { get; set; }
    }
}
