using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Entities.State;

namespace WELBEZO.Data.Entities.Order;

/// <summary>
/// 订单 entity
/// </summary>
/// <remarks>
/// 表示下发给无人搬运车（AGV）执行的订单，包含订单的导航点和路径段。
/// </remarks>
public class OrderEntity : AuditEntity
{
    /// <summary>
    /// 小车编号
    /// </summary>
    /// <remarks>
    /// 车辆的唯一标识，用于管理和跟踪
    /// </remarks>
    public required string CarId { get; set; }

    /// <summary>
    /// 订单更新编号
    /// </summary>
    /// <remarks>
    /// 订单的更新ID，唯一标识订单的更新状态<br />
    /// 字段表示订单被小车接受之时的订单,下发之后的状态和位置等信息通过下发订单状态更新加以修改，下发订单状态更新的orderUpdateId必须始终为接单的orderId，无需修改:<br />
    /// orderUpdateId,只有一种情况需要修改，那就是接单之前上层趁订单还没被下发且本身没下发过相关的订单状态更新的时候，统一把订单id和orderUpdateId加1再下发<br />
    /// 每次订单下发都要检查是否小车有同order_id下发过。如果有，则检查其下发状态更新的orderUpdateId，保证是正确的。<br />
    /// 当订单状态更新的order_id不是接单的订单时，则该订单状态更新无效,当订单状态更新的最后节点状态released字段全为true，表示订单完成，小车将停止执行当前订单
    /// </remarks>
    public int OrderUpdateId { get; set; }

    /// <summary>
    /// 区域集编号
    /// </summary>
    /// <remarks>
    /// 用于标识和区分小车执行该订单时所在的地图区域集
    /// </remarks>
    public required string ZoneSetId { get; set; }

    // Relationships

    /// <summary>
    /// Car
    /// </summary>
    public virtual CarEntity? Car { get; set; }

    /// <summary>
    /// State
    /// </summary>
    public virtual ICollection<StateEntity> States { get; set; } = new List<StateEntity>();

    /// <summary>
    /// Nodes
    /// </summary>
    public virtual ICollection<NodeEntity> Nodes { get; set; } = new List<NodeEntity>();

    /// <summary>
    /// Edges
    /// </summary>
    public virtual ICollection<EdgeEntity> Edges { get; set; } = new List<EdgeEntity>();
}
