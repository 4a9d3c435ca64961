using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Base
{
    /// <summary>
    /// 地图扩展 数据传输对象 / map extend data transfer object
    /// </summary>
    public class MapExtendDto : AuditDto
    {
        /// <summary>
        /// 地图ID
        /// </summary>
        public string? MapId { get; set; }

        /// <summary>
        /// 参数键
        /// </summary>
        public required string Key { get; set; }

        /// <summary>
        /// 参数值
        /// </summary>
        public string? Value { get; set; }
    }
}
