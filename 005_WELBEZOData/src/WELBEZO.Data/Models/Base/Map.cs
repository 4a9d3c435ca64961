using Common.Service.Models;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Factsheet;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Order;
using WELBEZO.Data.Models.Record;
using System.Collections.Generic;

namespace WELBEZO.Data.Models.Base
{
    /// <summary>
    /// 地图
    /// </summary>
    public class Map : SyncModel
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
        // 编码
        public required string Code { get; set; }
        // 名称
        public string Name { get; set; }
        // 锁定
        public bool IsLock { get; set; }
        // 版本号
        public string Version { get; set; }
        // 打开文件名称
        public string FileName { get; set; }
        // 文件内容
        public string FileContent { get; set; }
        // 规则，用于存储额外的配置信息或策略信息，格式由业务逻辑决定。
        public string Rule { get; set; }
        #endregion

        #region 导航属性
        /// <summary>
        /// Key/value extensions for settings that have no column of their own. The list starts
        /// empty, so a new map has no extensions until some are added.
        /// </summary>
        public virtual List<MapExtend> MapExtends { get; set; } = new List<MapExtend>();
        #endregion
    }
}
