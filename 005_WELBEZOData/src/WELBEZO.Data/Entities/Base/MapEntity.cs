using Common.Service.Entities;
using System.Collections.Generic;

namespace WELBEZO.Data.Entities.Base;

/// ＜summary＞
/// 地图实体
/// ＜/summary＞
public class MapEntity : AuditEntity
{
    /// ＜summary＞
    /// 编码
    /// ＜/summary＞
    public required string Code { get; set; }

    /// ＜summary＞
    /// 名称
    /// ＜/summary＞
    public string? Name { get; set; }

    /// ＜summary＞
    /// 是否锁定
    /// ＜/summary＞
    public bool IsLock { get; set; }

    /// ＜summary＞
    /// 版本
    /// ＜/summary＞
    public string? Version { get; set; }

    /// ＜summary＞
    /// 文件名
    /// ＜/summary＞
    public string? FileName { get; set; }

    /// ＜summary＞
    /// 文件内容
    /// ＜/summary＞
    public string? FileContent { get; set; }

    /// ＜summary＞
    /// 规则
    /// ＜/summary＞
    public string? Rule { get; set; }

    /// ＜summary＞
    /// 扩展列表
    /// ＜/summary＞
    public virtual ICollection<MapExtendEntity> MapExtends { get; set; } = [];
}
