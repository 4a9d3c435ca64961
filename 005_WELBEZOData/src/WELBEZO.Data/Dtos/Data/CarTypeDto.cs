using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Data
{
    /// <summary>
    /// 车型 数据传输对象 / car type data transfer object
    /// </summary>
    public class CarTypeDto : AuditDto
    {
        /// <summary>
        /// 编码
        /// </summary>
        public required string Code { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }
    }
}
