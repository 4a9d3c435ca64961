using Common.Service.Entities;

namespace WELBEZO.Data.Entities.Base;

/// ＜summary＞
/// 地图扩展属性实体
/// ＜/summary＞
public class MapExtendEntity : AuditEntity
{
    /// ＜summary＞
    /// 地图主键
    /// ＜/summary＞
    public string? MapId { get; set; }

    /// ＜summary＞
    /// 键
    /// ＜/summary＞
    public required string Key { get; set; }

    /// ＜summary＞
    /// 值
    /// ＜/summary＞
    public string? Value { get; set; }

    /// ＜summary＞
    /// 地图
    /// ＜/summary＞
    public virtual MapEntity Map { get; set; }
}
