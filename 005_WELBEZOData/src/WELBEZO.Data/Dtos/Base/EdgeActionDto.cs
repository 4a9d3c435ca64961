using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Base
{
    /// <summary>
    /// 边动作 数据传输对象 / edge action data transfer object
    /// </summary>
    public class EdgeActionDto : AuditDto
    {
        /// <summary>
        /// 边编码
        /// </summary>
        public string? EdgeId { get; set; }

        /// <summary>
        /// 动作类型
        /// </summary>
        public required string ActionType { get; set; }

        /// <summary>
        /// 动作描述
        /// </summary>
        public string? ActionDescription { get; set; }

        /// <summary>
        /// 阻塞类型【NONE, HARD】
        /// </summary>
        public required string BlockingType { get; set; }
    }
}
