using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Flow
{
    /// <summary>
    /// 任务模板-步骤
    /// </summary>
    public class TaskTemplateProcessDto : AuditDto
    {
        /// <summary>
        /// 任务模板编码
        /// </summary>
        public required string TaskTemplateId { get; set; }

        /// <summary>
        /// 节点编码
        /// </summary>
        public string NodeId { get; set; }

        /// <summary>
        /// 边编码
        /// </summary>
        public string EdgeId { get; set; }

        /// <summary>
        /// 编码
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

        #region 关联属性

        /// <summary>
        /// 模板编码
        /// </summary>
        public string TaskTemplateCode { get; set; }

        /// <summary>
        /// 节点编码
        /// </summary>
        public string NodeCode { get; set; }

        /// <summary>
        /// 边编码
        /// </summary>
        public string EdgeCode { get; set; }

        #endregion
    }
}
