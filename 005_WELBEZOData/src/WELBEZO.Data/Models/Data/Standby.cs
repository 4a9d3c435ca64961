using Common.Service.Models;
using WELBEZO.Data.Models.Base;
using System.Collections.Generic;

namespace WELBEZO.Data.Models.Data
{
    /// <summary>
    /// 待机区
    /// </summary>
    public class Standby : SyncModel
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
        // 所在点ID
        public string NodeId { get; set; }
        // 编码
        public required string Code { get; set; }
        // 名称
        public string Name { get; set; }
        // 状态
        public required string State { get; set; }
        #endregion

        #region 导航属性
        /// <summary>
        /// The node where the standby area sits. NodeId is optional, so an area can exist before it
        /// is placed.
        /// </summary>
        public virtual Node Node { get; set; }
        /// <summary>
        /// Cars assigned to this area through CarStandby link rows.
        /// </summary>
        public virtual List<CarStandby> CarStandbys { get; set; } = new List<CarStandby>();
        #endregion
    }
}
