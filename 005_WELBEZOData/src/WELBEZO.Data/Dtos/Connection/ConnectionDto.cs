using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Connection
{
    /// <summary>
    /// 连接 数据传输对象 / connection data transfer object
    /// </summary>
    public class ConnectionDto : AuditDto
    {
        /// <summary>
        /// 车辆编码
        /// </summary>
        public required string CarId { get; set; }

        /// <summary>
        /// AGV制造商抽象名称
        /// </summary>
        public required string Manufacturer { get; set; }

        /// <summary>
        /// AGV序列号，在制造商范围内唯一
        /// </summary>
        public required string SerialNumber { get; set; }

        /// <summary>
        /// 连接状态
        /// </summary>
        public required string ConnectionState { get; set; }
    }
}
