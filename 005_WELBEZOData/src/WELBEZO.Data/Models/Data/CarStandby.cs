using Common.Service.Models;

namespace WELBEZO.Data.Models.Data
{
    /// <summary>
    /// 车辆待机表
    /// </summary>
    public class CarStandby : SyncModel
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
        // 待机ID
        public required string StandbyId { get; set; }
        #endregion

        #region 导航属性
        /// <summary>
        /// Link row joining one car to one standby area. Both ids are required, so each row names
        /// both sides.
        /// </summary>
        public virtual Car Car { get; set; }
        public virtual Standby Standby { get; set; }
        #endregion
    }
}
