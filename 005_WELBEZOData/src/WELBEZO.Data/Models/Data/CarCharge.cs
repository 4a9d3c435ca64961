using Common.Service.Models;

namespace WELBEZO.Data.Models.Data
{
    /// <summary>
    /// 车辆充电表
    /// </summary>
    public class CarCharge : SyncModel
    {
        #region 默认字段
        // CarId
        // CarCode
        // MapId
        // MapCode
        // SiteId
        // SiteCode
        // ECode
        // EName
        // EShortName
        // ECodeFullPath
        // ENameFullPath
        // EShortNameFullPath
        // IsEnable
        // IsAllowDelete
        // SortNumber
        #endregion
        #region 新增字段
        // 车ID
        public required string CarId { get; set; }
        // 充电ID
        public required string ChargeId { get; set; }
        #endregion

        #region 导航属性
        /// <summary>
        /// Link row joining one car to one charging area. Both ids are required, so each row names
        /// both sides.
        /// </summary>
        public virtual Car Car { get; set; }
        public virtual Charge Charge { get; set; }
        #endregion
    }
}
