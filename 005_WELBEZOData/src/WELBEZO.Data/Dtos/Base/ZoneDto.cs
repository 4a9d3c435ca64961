using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Base
{
    /// <summary>
    /// 区域 数据传输对象 / zone data transfer object
    /// </summary>
    public class ZoneDto : AuditDto
    {
        /// <summary>
        /// 类型
        /// </summary>
        public required string Kind { get; set; }

        /// <summary>
        /// 类别
        /// </summary>
        public required string Type { get; set; }

        /// <summary>
        /// 编码
        /// </summary>
        public required string Code { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// 是否锁定
        /// </summary>
        public bool IsLock { get; set; }

        /// <summary>
        /// 最大控制车辆数
        /// </summary>
        public int MaxCar { get; set; }

        /// <summary>
        /// 区域规则
        /// </summary>
        public string? Rule { get; set; }
    }
}
