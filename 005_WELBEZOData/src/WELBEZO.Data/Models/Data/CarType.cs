/*
 * Describes a vehicle type by code and name, and links it to its cars, car actions, task instances
 * and task templates.
 */
using Common.Service.Models;
using WELBEZO.Data.Models.Factsheet;
using WELBEZO.Data.Models.Flow;
using System.Collections.Generic;

namespace WELBEZO.Data.Models.Data
{
    /// <summary>
    /// 车型
    /// </summary>
    public class CarType : SyncModel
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
        #endregion

        #region 导航属性
        /// <summary>
        /// Each collection starts as an empty list rather than null, so a new car type can be
        /// counted or added to without null checks; this class never fills them itself.
        /// </summary>
        public virtual List<Car> Cars { get; set; } = new List<Car>();
        public virtual List<CarAction> CarActions { get; set; } = new List<CarAction>();
        public virtual List<TaskInstance> TaskInstances { get; set; } = new List<TaskInstance>();
        public virtual List<TaskTemplate> TaskTemplates { get; set; } = new List<TaskTemplate>();
        #endregion
    }
}
