using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Factsheet
{
    /// <summary>
    /// 小车动作
    /// </summary>
    public class AgvActionDto : AuditDto
    {
        /// <summary>
        /// 关联的协议特征id
        /// </summary>
        public required string ProtocolFeaturesId { get; set; }

        /// <summary>
        /// 动作类型
        /// </summary>
        public required string ActionType { get; set; }

        /// <summary>
        /// 动作描述，用于UI
        /// </summary>
        public string? ActionDescription { get; set; }

        /// <summary>
        /// 动作作用域，多种作用域，指示动作适用于哪些地方
        /// [ INSTANT_ACTIONS, NODE, EDGE ]
        /// </summary>
        public required string[] ActionScopes { get; set; }

        /// <summary>
        /// 结果描述
        /// </summary>
        public string? ResultDescription { get; set; }

        #region 导航属性

        /// <summary>
        /// 关联的协议（属性）
        /// </summary>
        public virtual ProtocolFeaturesDto ProtocolFeatures { get; set; }

        /// <summary>
        /// 动作参数（集合）
        /// </summary>
        public virtual ICollection<ActionParameterDto> ActionParameters { get; set; } = new List<ActionParameterDto>();

        #endregion
    }
}
