using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Base
{
    /// <summary>
    /// 节点动作参数 数据传输对象 / node action parameter data transfer object
    /// </summary>
    public class NodeActionParameterDto : AuditDto
    {
        /// <summary>
        /// 动作ID
        /// </summary>
        public required string ActionId { get; set; }

        /// <summary>
        /// 参数键
        /// </summary>
        public required string Key { get; set; }

        /// <summary>
        /// 参数值
        /// </summary>
        public string? Value { get; set; }
    }
}
