using Common.Service.Models;
using System;

namespace WELBEZO.Data.Models.Data
{
    /// <summary>
    /// 车辆交通管制
    /// </summary>
    public class CarTraffic : SyncModel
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
        // 来源车辆ID
        public required string FromCarId { get; set; }
        // 去往车辆ID
        public required string ToCarId { get; set; }
        // 交通管制数
        public int Count { get; set; }
        // 是否双向锁
        public bool IsMutual { get; set; }
        // 是否完成
        public bool IsFinish { get; set; }
        // 开始时间
        public DateTime? StartTime { get; set; }
        // 结束时间
        public DateTime? EndTime { get; set; }

        // 来源车辆编码
        public required string FromCarCode { get; set; }

        // 去往车辆编码
        public required string ToCarCode { get; set; }
        #endregion

        #region 导航属性
        /// <summary>
        /// Two separate references to Car. The car side splits them into TrafficFromCars and
        /// TrafficToCars, so FromCar and ToCar must stay distinct relations.
        /// </summary>
        public virtual Car FromCar { get; set; }
        public virtual Car ToCar { get; set; }
        #endregion
    }
}
