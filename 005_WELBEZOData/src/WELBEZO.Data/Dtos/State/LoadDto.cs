using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.State
{
    /// <summary>
    /// 载荷 数据传输对象 / load data transfer object
    /// </summary>
    public class LoadDto : AuditDto
    {
        /// <summary>
        /// 状态ID（外键 StateEntity）
        /// </summary>
        public required string StateId { get; set; }

        /// <summary>
        /// 载货Id
        /// </summary>
        public required string LoadId { get; set; }

        /// <summary>
        /// 载货类型
        /// </summary>
        public string? LoadType { get; set; }

        /// <summary>
        /// 载荷位置：AGV 可能没有某些 lift；空字符串表明此载荷不在机器人上，而是固定在站点上； LoadPosition ∈ {"front"|"rear"|"left"|"right"}； 空值表示载荷未被装载
        /// </summary>
        public string? LoadPosition { get; set; }

        /// <summary>
        /// 载货重量
        /// </summary>
        public double Weight { get; set; }
    }
}
