using Common.Service.Models;
using WELBEZO.Data.Models.Data;

namespace WELBEZO.Data.Models.Order
{
    /// <summary>
    /// 订单 / order
    /// </summary>
    public class Order : SyncModel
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
        public virtual Car Car { get; set; }
    }
}
