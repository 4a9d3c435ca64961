namespace WELBEZO.Data.Entities.Base
{
    /// <summary> 区域拓展实体类 </summary>
    public class ZoneExtendEntity : Common.Service.Entities.AuditEntity
    {
        /// <summary> 区域主键 </summary>
        public string? ZoneId { get; set; }

        /// <summary> 键 </summary>
        public required string Key { get; set; }

        /// <summary> 值 </summary>
        public string? Value { get; set; }

        /// <summary> 区域实体 </summary>
        public virtual ZoneEntity Zone { get; set; } = null!;
    }
}
