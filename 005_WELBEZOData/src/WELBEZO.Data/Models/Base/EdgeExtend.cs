using Common.Service.Models;

namespace WELBEZO.Data.Models.Base
{
    /// <summary>
    /// 路段扩展
    /// </summary>
    public class EdgeExtend : SyncModel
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
        // 路段ID
        public string EdgeId { get; set; }
        // 属性名
        public required string Key { get; set; }
        // 属性值
        public string Value { get; set; }
        #endregion

        #region 导航属性
        /// <summary>
        /// A key/value extension of an edge. Key is required, but EdgeId is not, so it can be built
        /// before being attached.
        /// </summary>
        public virtual Edge Edge { get; set; }
        #endregion
    }
}
