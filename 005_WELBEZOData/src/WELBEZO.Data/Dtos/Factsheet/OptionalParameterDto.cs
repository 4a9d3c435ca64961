using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Factsheet
{
    /// <summary>
    /// 可选参数 数据传输对象 / optional parameter data transfer object
    /// </summary>
    public class OptionalParameterDto : AuditDto
    {
        /// <summary>
        /// 关联的协议特征id
        /// </summary>
        public required string ProtocolFeaturesId { get; set; }

        /// <summary>
        /// 参数名
        /// </summary>
        public required string Parameter { get; set; }

        /// <summary>
        /// 支持级别
        /// </summary>
        public required string Support { get; set; }

        /// <summary>
        /// 可选数据集合
        /// </summary>
        public string? Description { get; set; }
    }
}
