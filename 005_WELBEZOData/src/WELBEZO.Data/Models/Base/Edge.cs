/*
 * Describes one map path segment from StartNodeId to EndNodeId. It holds identity and code, lock,
 * one-way and occupancy flags with entry and leave times, and motion limits whose comments treat 0
 * or below as unlimited. The navigation lists link the segment to cars, route entries, actions,
 * extension key/value rows, zones and task processes, and each starts as an empty list. Car
 * reaches edges only through its own edge references and its CarEdge entries.
 */
using WELBEZO.Data.Models.Data;
using Common.Service.Models;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Factsheet;
using WELBEZO.Data.Models.Order;
using WELBEZO.Data.Models.Record;
using System;
using System.Collections.Generic;

namespace WELBEZO.Data.Models.Base
{
    /// <summary>
    /// 路段
    /// </summary>
    public class Edge : SyncModel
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
        // 种类
        public required string Kind { get; set; }
        // 类型
        public required string Type { get; set; }
        // 编码
        public required string Code { get; set; }
        // 路段名
        public string Name { get; set; }
        // 锁定
        public bool IsLock { get; set; }
        // 单向
        public bool IsOneway { get; set; }
        // 占用
        public bool IsOccupy { get; set; }
        // 占用车辆ID
        public string OccupyCarId { get; set; }
        // 车辆进入路段时间
        public DateTime? CarEnterTime { get; set; }
        // 车辆离开路段时间
        public DateTime? CarLeaveTime { get; set; }
        // 宽度
        public double Width { get; set; }

        // 路段 ID
        public required string EdgeId { get; set; }
        // 路段序号
        public int SequenceId { get; set; }
        // 路段描述
        public string EdgeDescription { get; set; }
        // 是否放行
        public bool Released { get; set; }
        // 起始点 ID
        public required string StartNodeId { get; set; }
        // 终止点 ID
        public required string EndNodeId { get; set; }
        // 最大速度，0以下不受限制
        public double MaxSpeed { get; set; }
        // 最大高度，0以下不受限制
        public double MaxHeight { get; set; }
        // 最小高度，0以下不受限制
        public double MinHeight { get; set; }
        // 方向角
        public double Orientation { get; set; }
        // 方向角类型(TANGENT、TOWARD_NEXT_NODE、GLOBAL)
        public string OrientationType { get; set; }
        // 行驶方向
        public string Direction { get; set; }
        // 允许旋转
        public bool RotationAllowed { get; set; }
        // 最大旋转速度，0以下不受限制
        public double MaxRotationSpeed { get; set; }
        // 长度, 0以下不受限制
        public double Length { get; set; }
        /// <summary>
        /// Stored as an uninterpreted string; nothing in this class parses or validates it.
        /// </summary>
        public string Rule { get; set; }
        #endregion

        #region 导航属性
        /// <summary>
        /// This class does not tie OccupyCar, OccupyCarId and IsOccupy together, so code that
        /// claims or releases the segment must set all three itself.
        /// </summary>
        public virtual Data.Car OccupyCar { get; set; }
        public virtual Trajectory Trajectory { get; set; }
        public virtual Node StartNode { get; set; }
        public virtual Node EndNode { get; set; }
        /// <summary>
        /// Every collection starts as an empty list rather than null, so a freshly built edge can
        /// be counted or added to without a null check.
        /// </summary>
        public virtual List<EdgeAction> EdgeActions { get; set; } = new List<EdgeAction>();
        public virtual List<EdgeExtend> EdgeExtends { get; set; } = new List<EdgeExtend>();
        public virtual List<Zone> Zones { get; set; } = new List<Zone>();
        /// <summary>
        /// Car.CollapseRouteToCurrent clears a car's edge references and IDs but never touches
        /// these lists on the Edge side.
        /// </summary>
        public virtual List<Car> CarPrevEdges { get; set; } = new List<Car>();
        public virtual List<Data.Car> CarCurrEdges { get; set; } = new List<Data.Car>();
        public virtual List<Data.Car> CarNextEdges { get; set; } = new List<Data.Car>();
        public virtual List<Data.Car> CarStartEdges { get; set; } = new List<Data.Car>();
        public virtual List<Data.Car> CarEndEdges { get; set; } = new List<Data.Car>();
        /// <summary>
        /// These rows carry the EdgeId, SortNumber, Type and Process that Car.BuildRouteSignature
        /// hashes, so changing any of them alters the owning car's signature after its next
        /// refresh.
        /// </summary>
        public virtual List<Data.CarEdge> CarEdges { get; set; } = new List<Data.CarEdge>();
        public virtual List<TaskTemplateProcess> TaskTemplateProcesses { get; set; } = new List<TaskTemplateProcess>();
        public virtual List<TaskInstanceProcess> TaskInstanceProcesses { get; set; } = new List<TaskInstanceProcess>();
        public virtual List<TaskInstanceEdge> TaskInstanceEdges { get; set; } = new List<TaskInstanceEdge>();
        #endregion
    }
}
