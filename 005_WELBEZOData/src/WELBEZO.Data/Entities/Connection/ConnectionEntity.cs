using Common.Service.Entities;
using WELBEZO.Data.Entities.Data;

namespace WELBEZO.Data.Entities.Connection;

/// ＜summary＞
/// 连接实体
/// ＜/summary＞
public class ConnectionEntity : AuditEntity
{
    /// ＜summary＞
    /// 车辆主键
    /// ＜/summary＞
    public required string CarId { get; set; }

    /// ＜summary＞
    /// 制造商
    /// ＜/summary＞
    public required string Manufacturer { get; set; }

    /// ＜summary＞
    /// 序列号
    /// ＜/summary＞
    public required string SerialNumber { get; set; }

    /// ＜summary＞
    /// 连接状态（ONLINE：在线；OFFLINE：离线；CONNECTIONBROKEN：故障）
    /// ＜/summary＞
    public required string ConnectionState { get; set; }

    /// ＜summary＞
    /// 车辆
    /// ＜/summary＞
    public virtual CarEntity Car { get; set; }
}
