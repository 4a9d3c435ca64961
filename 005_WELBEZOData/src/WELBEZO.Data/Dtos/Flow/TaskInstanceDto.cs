using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Flow
{
    /// <summary>
    /// 任务即时
    /// </summary>
    public class TaskInstanceDto : AuditDto
    {
        /// <summary>
        /// 模板编码
        /// </summary>
        public string TaskTemplateId { get; set; }

        /// <summary>
        /// 追加到任务编码
        /// </summary>
        public string AppendId { get; set; }

        /// <summary>
        /// 车辆编码
        /// </summary>
        public string CarId { get; set; }

        /// <summary>
        /// 车型编码
        /// </summary>
        public string CarTypeId { get; set; }

        /// <summary>
        /// 模板编码
        /// </summary>
        public string TaskTemplateCode { get; set; }

        /// <summary>
        /// 即时任务编码
        /// </summary>
        public required string Code { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 类型
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// 优先级[double, 0, 1, 0.1]
        /// </summary>
        public double? Priority { get; set; }

        /// <summary>
        /// 是否允许被其他代替[true、false]
        /// </summary>
        public bool? IsBreak { get; set; }

        /// <summary>
        /// 是否允许抢占其他任务[true、false]
        /// </summary>
        public bool? IsPreempt { get; set; }

        /// <summary>
        /// 是否循环执行[true、false]
        /// </summary>
        public bool? IsLoop { get; set; }

        /// <summary>
        /// 打断模式【NONE,IMMEDIATE,NODE】
        /// </summary>
        public string InterruptMode { get; set; }

        /// <summary>
        /// 打断时间
        /// </summary>
        public DateTime? InterruptTime { get; set; }

        /// <summary>
        /// 状态【PENDING,RUNNING,INTERRUPTED,COMPLETED,FAILED】
        /// </summary>
        public required string State { get; set; }

        /// <summary>
        /// 开始时间
        /// </summary>
        public DateTime? StartTime { get; set; }

        /// <summary>
        /// 结束时间
        /// </summary>
        public DateTime? EndTime { get; set; }

        /// <summary>
        /// 恢复【JUDGE,CANCEL,RESTART,CONTINUE】
        /// </summary>
        public string Recovery { get; set; }

        /// <summary>
        /// 当前任务节点索引
        /// </summary>
        public string[] Nodes { get; set; }

        /// <summary>
        /// 当前任务边索引
        /// </summary>
        public string[] Edges { get; set; }

        #region 关联属性

        /// <summary>
        /// 车辆编码
        /// </summary>
        public string CarCode { get; set; }

        /// <summary>
        /// 车型编码
        /// </summary>
        public string CarTypeCode { get; set; }

        /// <summary>
        /// 车型名称
        /// </summary>
        public string CarTypeName { get; set; }

        /// <summary>
        /// 任务即时-步骤
        /// </summary>
        public List<TaskInstanceProcessDto> TaskInstanceProcesses { get; set; }

        #endregion
    }
}
