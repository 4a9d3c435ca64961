using Common.Service.Models;
using WELBEZO.Data.Models.Base;

namespace WELBEZO.Data.Models.Data
{
    /// <summary>
    /// 车辆路段
    /// </summary>
    public class CarEdge : SyncModel
    {
        #region 类型常量
        /// <summary>
        /// 车辆边类型：上一、当前、下一（取值同 CarEdgeConst.Type）/ type values: previous, current, next
        /// </summary>
        public const string Prev = Consts.Data.CarEdgeConst.Type.Prev, Curr = Consts.Data.CarEdgeConst.Type.Curr, Next = Consts.Data.CarEdgeConst.Type.Next;
        #endregion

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
        // 路段ID
        public required string EdgeId { get; set; }
        // 车辆编码
        public required string CarCode { get; set; }
        // 路段编码
        public required string EdgeCode { get; set; }
        // 类型
        public string Type { get; set; }
        // 进度
        public double Process { get; set; }
        #endregion

        #region 导航属性
        /// <summary>
        /// Paired with the required CarId, so each row still names one car when this navigation is
        /// not loaded.
        /// </summary>
        public virtual Car Car { get; set; }
        /// <summary>
        /// Paired with EdgeId; EdgeCode is stored beside it, so the code can be read without
        /// loading Edge.
        /// </summary>
        public virtual Edge Edge { get; set; }
        #endregion
    }
}
