using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Flow
{
    /// <summary>
    /// 任务模板
    /// </summary>
    public class TaskTemplateDto : AuditDto
    {
        /// <summary>
        /// 车型Id
        /// </summary>
        public string CarTypeId { get; set; }

        /// <summary>
        /// 模板编码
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
        public double Priority { get; set; }

        /// <summary>
        /// 是否允许被其他代替[true、false]
        /// </summary>
        public bool IsBreak { get; set; } = true;

        /// <summary>
        /// 是否允许抢占其他任务[true、false]
        /// </summary>
        public bool IsPreempt { get; set; }

        /// <summary>
        /// 是否循环执行[true、false]
        /// </summary>
        public bool IsLoop { get; set; }

        /// <summary>
        /// 超时时间
        /// </summary>
        public int Timeout { get; set; }

        #region 关联属性

        /// <summary>
        /// 车型编号
        /// </summary>
        public string CarTypeCode { get; set; }

        /// <summary>
        /// 车型名称
        /// </summary>
        public string CarTypeName { get; set; }

        #endregion
    }
}
