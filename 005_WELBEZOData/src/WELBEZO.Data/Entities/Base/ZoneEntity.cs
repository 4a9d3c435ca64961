namespace WELBEZO.Data.Entities.Base
{
    /// <summary> 地图区域实体类 </summary>
    public class ZoneEntity : Common.Service.Entities.AuditEntity
    {
        /// <summary> 区域种类 </summary>
        public required string Kind { get; set; }

        /// <summary> 区域类型 </summary>
        public required string Type { get; set; }

        /// <summary> 区域编码 </summary>
        public required string Code { get; set; }

        /// <summary> 区域名称 </summary>
        public string? Name { get; set; }

        /// <summary> 是否锁定 </summary>
        public bool IsLock { get; set; }

        /// <summary> 最大载具数 </summary>
        public int MaxCar { get; set; }

        /// <summary> 规则 </summary>
        public string? Rule { get; set; }

        /// <summary> 节点列表 </summary>
        public virtual ICollection<ZoneNodeEntity> ZoneNodes { get; set; } = [];

        /// <summary> 拓展列表 </summary>
        public virtual ICollection<ZoneExtendEntity> ZoneExtends { get; set; } = [];
    }
}
