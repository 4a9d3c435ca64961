using Common.Service.Entities;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Data;

namespace WELBEZO.Data.Entities.Instant
{
    /// <summary>
    /// 车辆即时-参数实体 / car instant parameter entity
    /// </summary>
    public class CarInstantParameterEntity : AuditEntity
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

        /// <summary>
        /// 车辆即时-动作
        /// </summary>
        public virtual CarInstantActionEntity CarInstantAction { get; set; } = null!;
    }
}
