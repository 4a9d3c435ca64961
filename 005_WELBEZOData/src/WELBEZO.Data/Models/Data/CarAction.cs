using WELBEZO.Data.Models.Factsheet;
using Common.Service.Models;

namespace WELBEZO.Data.Models.Data
{
    /// <summary>
    /// 车辆动作
    /// </summary>
    public class CarAction : SyncModel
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
        // 车型ID
        public required string CarTypeId { get; set; }
        // 编码
        public required string Code { get; set; }
        // 名称
        public string Name { get; set; }
        // 消息
        public string Message { get; set; }
        #endregion

        #region 导航属性
        /// <summary>
        /// The car type this action belongs to, through the required CarTypeId. The type side lists
        /// these in CarType.CarActions.
        /// </summary>
        public virtual CarType CarType { get; set; }
        #endregion
    }
}
