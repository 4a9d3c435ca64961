using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Base
{
    /// <summary>
    /// 地图 数据传输对象 / map data transfer object
    /// </summary>
    public class MapDto : AuditDto
    {
        /// <summary>
        /// 地图编号
        /// </summary>
        public required string Code { get; set; }

        /// <summary>
        /// 地图名称
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// 是否锁定
        /// </summary>
        public bool IsLock { get; set; }

        /// <summary>
        /// 版本
        /// </summary>
        public string? Version { get; set; }

        /// <summary>
        /// 文件名
        /// </summary>
        public string? FileName { get; set; }

        /// <summary>
        /// 文件内容
        /// </summary>
        public string? FileContent { get; set; }

        /// <summary>
        /// 区域规则
        /// </summary>
        public string? Rule { get; set; }
    }
}
