using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Flow
{
    /// <summary>
    /// 任务即时-子任务
    /// </summary>
    public class TaskInstanceProcessDto : AuditDto
    {
        /// <summary>
        /// 任务编码
        /// </summary>
        public required string TaskInstanceId { get; set; }

        /// <summary>
        /// 节点编码
        /// </summary>
        public string NodeId { get; set; }

        /// <summary>
        /// 边编码
        /// </summary>
        public string EdgeId { get; set; }

        /// <summary>
        /// 子任务编码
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

        #region 关联属性

        /// <summary>
        /// 任务编码
        /// </summary>
        public string TaskInstanceCode { get; set; }

        /// <summary>
        /// 节点编码
        /// </summary>
        public string NodeCode { get; set; }

        /// <summary>
        /// 边编码
        /// </summary>
        public string EdgeCode { get; set; }

        /// <summary>
        /// 动作集合
        /// </summary>
        public List<TaskInstanceActionDto> TaskInstanceActions { get; set; }

        #endregion
    }
}
