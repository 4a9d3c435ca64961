using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Data
{
    /// <summary>
    /// 车辆动作 数据传输对象 / car action data transfer object
    /// </summary>
    public class CarActionDto : AuditDto
    {
        /// <summary>
        /// 车型Id
        /// </summary>
        public required string CarTypeId { get; set; }

        /// <summary>
        /// 编码
        /// </summary>
        public required string Code { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 报警消息
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// 车型编号
        /// </summary>
        public string? CarTypeCode { get; set; }

        /// <summary>
        /// 车型名称
        /// </summary>
        public string? CarTypeName { get; set; }
    }
}
