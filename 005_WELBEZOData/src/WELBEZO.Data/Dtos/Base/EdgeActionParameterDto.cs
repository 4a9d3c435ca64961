using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Base
{
    /// <summary>
    /// 边动作参数 数据传输对象 / edge action parameter data transfer object
    /// </summary>
    public class EdgeActionParameterDto : AuditDto
    {
        /// <summary>
        /// 动作编码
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
