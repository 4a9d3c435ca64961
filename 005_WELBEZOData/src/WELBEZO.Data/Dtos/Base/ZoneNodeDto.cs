using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Base
{
    /// <summary>
    /// 区域节点 数据传输对象 / zone node data transfer object
    /// </summary>
    public class ZoneNodeDto : AuditDto
    {
        /// <summary>
        /// 区域ID
        /// </summary>
        public required string ZoneId { get; set; }

        /// <summary>
        /// 节点ID
        /// </summary>
        public required string NodeId { get; set; }
    }
}
