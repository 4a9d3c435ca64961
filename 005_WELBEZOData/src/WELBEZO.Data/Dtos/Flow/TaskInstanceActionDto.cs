using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Flow
{
    /// <summary>
    /// 任务即时-动作
    /// </summary>
    public class TaskInstanceActionDto : AuditDto
    {
        /// <summary>
        /// 子任务编码
        /// </summary>
        public required string TaskInstanceProcessId { get; set; }

        /// <summary>
        /// 动作类型
        /// </summary>
        public required string ActionType { get; set; }

        /// <summary>
        /// 动作描述
        /// </summary>
        public string ActionDescription { get; set; }

        /// <summary>
        /// 阻塞类型【NONE, HARD】
        /// </summary>
        public required string BlockingType { get; set; }

        /// <summary>
        /// 状态【INITIALIZED, RUNNING, PAUSED, FINISHED】
        /// </summary>
        public required string State { get; set; }

        /// <summary>
        ///  开始时间
        /// </summary>
        public DateTime? StartTime { get; set; }

        /// <summary>
        /// 结束时间
        /// </summary>
        public DateTime? EndTime { get; set; }

        #region 关联属性

        /// <summary>
        /// 子任务编码
        /// </summary>
        public string TaskInstanceProcessCode { get; set; }

        /// <summary>
        /// 动作队列参数列表
        /// </summary>
        public List<TaskInstanceParameterDto> TaskInstanceParameters { get; set; }

        #endregion
    }
}
