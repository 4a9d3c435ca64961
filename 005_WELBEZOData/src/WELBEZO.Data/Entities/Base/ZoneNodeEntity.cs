namespace WELBEZO.Data.Entities.Base
{
    /// <summary> 区域节点实体类 </summary>
    public class ZoneNodeEntity : Common.Service.Entities.AuditEntity
    {
        /// <summary> 区域主键 </summary>
        public required string ZoneId { get; set; }

        /// <summary> 节点主键 </summary>
        public required string NodeId { get; set; }

        /// <summary> 区域实体 </summary>
        public virtual ZoneEntity Zone { get; set; } = null!;

        /// <summary> 节点实体 </summary>
        public virtual NodeEntity Node { get; set; } = null!;
    }
}
