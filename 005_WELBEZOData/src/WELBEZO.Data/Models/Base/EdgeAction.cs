using Common.Service.Models;
using System.Collections.Generic;

namespace WELBEZO.Data.Models.Base
{
    /// <summary>
    /// 路段动作
    /// </summary>
    public class EdgeAction : SyncModel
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
        // 动作类型
        public required string ActionType { get; set; }
        // 动作描述
        public string ActionDescription { get; set; }
        // 阻挡类型
        public required string BlockingType { get; set; }
        #endregion

        #region 导航属性
        /// <summary>
        /// EdgeId is not required, so an action can be built before it is attached to an edge.
        /// </summary>
        public virtual Edge Edge { get; set; }
        /// <summary>
        /// Key/value parameters of this action. The list starts empty and is filled per action.
        /// </summary>
        public virtual List<EdgeActionParameter> EdgeActionParameters { get; set; } = new List<EdgeActionParameter>();
        #endregion
    }
}
