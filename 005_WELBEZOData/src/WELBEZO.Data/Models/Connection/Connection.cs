using WELBEZO.Data.Models.Base;
using Common.Service.Models;

namespace WELBEZO.Data.Models.Connection
{
    /// <summary>
    /// 连接
    /// </summary>
    public class Connection : SyncModel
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
        // 车辆ID
        public required string CarId { get; set; }
        // 厂商
        public required string Manufacturer { get; set; }
        // 序列号
        public required string SerialNumber { get; set; }
        // 连接状态
        public required string ConnectionState { get; set; }
        #endregion

        #region 导航属性
        /// <summary>
        /// The car this connection belongs to, through the required CarId. The car side lists these
        /// in Car.Connections.
        /// </summary>
        public virtual Data.Car Car { get; set; }
        #endregion
    }
}
