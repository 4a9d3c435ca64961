using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.State
{
    /// <summary>
    /// 动作状态 数据传输对象 / action state data transfer object
    /// </summary>
    public class ActionStateDto : AuditDto
    {
        /// <summary>
        /// 状态ID（外键 StateEntity）
        /// </summary>
        public required string StateId { get; set; }

        /// <summary>
        /// 动作Id
        /// </summary>
        public required string ActionId { get; set; }

        /// <summary>
        /// 动作类型
        /// </summary>
        public string? ActionType { get; set; }

        /// <summary>
        /// 动作描述
        /// </summary>
        public string? ActionDescription { get; set; }

        /// <summary>
        /// 动作状态
        /// </summary>
        public required string ActionStatus { get; set; }

        /// <summary>
        /// 结果描述
        /// </summary>
        public string? ResultDescription { get; set; }
    }
}
