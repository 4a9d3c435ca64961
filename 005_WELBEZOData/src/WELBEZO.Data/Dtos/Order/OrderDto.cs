using Common.Service.Dtos;
using WELBEZO.Data.Dtos.Data;

namespace WELBEZO.Data.Dtos.Order;

/// <summary>
/// Order for one car on one zone set. OrderUpdateId defaults to 0, and Nodes and Edges start as
/// empty lists.
/// </summary>
public class OrderDto : AuditDto
{
    /// <summary>
    /// 车辆编码
    /// </summary>
    public required string CarId { get; set; }

    /// <summary>
    /// 订单更新ID
    /// </summary>
    public int OrderUpdateId { get; set; }

    /// <summary>
    /// 路径集Id
    /// </summary>
    public required string ZoneSetId { get; set; }

    /// <summary>
    /// 订单关联车辆（导航属性）
    /// </summary>
    public virtual CarDto? Car { get; set; }

    /// <summary>
    /// 订单关联节点（导航属性）
    /// </summary>
    public virtual ICollection<NodeDto> Nodes { get; set; } = new List<NodeDto>();

    /// <summary>
    /// 订单关联边（导航属性）
    /// </summary>
    public virtual ICollection<EdgeDto> Edges { get; set; } = new List<EdgeDto>();
}
