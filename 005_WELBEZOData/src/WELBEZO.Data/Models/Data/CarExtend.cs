using Common.Service.Models;

namespace WELBEZO.Data.Models.Data
{
    /// <summary>
    /// 车辆扩展
    /// </summary>
    public class CarExtend : SyncModel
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
        public string CarId { get; set; }
        // 属性名
        public required string Key { get; set; }
        // 属性值
        public string Value { get; set; }
        #endregion

        #region 导航属性
        /// <summary>
        /// A key/value extension of a car. Only Key is required, so CarId may be set later.
        /// </summary>
        public virtual Car Car { get; set; }
        #endregion
    }
}
