using Common.Service.Models;

namespace WELBEZO.Data.Models.Base
{
    /// <summary>
    /// 路段动作参数
    /// </summary>
    public class EdgeActionParameter : SyncModel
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
        // 动作ID
        public required string ActionId { get; set; }
        // 参数名
        public required string Key { get; set; }
        // 参数值
        public string Value { get; set; }
        #endregion

        #region 导航属性
        /// <summary>
        /// The parent action, reached through ActionId. ActionId is required, so a parameter is
        /// always created for a specific action.
        /// </summary>
        public virtual EdgeAction EdgeAction { get; set; }
        #endregion
    }
}
